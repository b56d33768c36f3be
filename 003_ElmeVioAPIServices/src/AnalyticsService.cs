/*
 * Sends usage events to the Google Analytics Measurement Protocol collector and exceptions to
 * Azure Application Insights. TrackEvent builds per-event parameters in BuildEventParams, merges
 * in the caller's parameters, wraps them with the client and user data from SetBaseEventValues,
 * and posts the JSON without waiting for it. The client id and machine id are worked out on first
 * use and cached in fields. SetAppVersion has to run before events carry a version; until then the
 * version text ends empty. StartSuperEvent stores a name and a fresh id that each later event
 * includes until the returned handle is disposed, and Application Insights stays disabled except
 * around one exception report.
 */
using ElmeVio.Logging;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ElmeVio.APIServices
{
      public class AnalyticsService
      {
            /// <summary>
            /// Full OS version text, sent as an event parameter, as an exception property and as
            /// the User-Agent header of every post.
            /// </summary>
            private string _OSDetails;
            private string _OSFriendlyName;
            private string _OSCulture;
            /// <summary>
            /// Null until GetClientId first runs; TrackExceptionWithInfo reads the field directly,
            /// so an exception reported before any event sends a null ClientID.
            /// </summary>
            private string? _clientID;
            /// <summary>
            /// Cached only once it holds a non-blank value, so a failed registry lookup is retried
            /// on the next event.
            /// </summary>
            private string _machineID;
            /// <summary>
            /// Null until SetAppVersion is called.
            /// </summary>
            private string _appVersion;

            /// <summary>
            /// Collector address with the measurement id and API secret already in its query
            /// string, built once in the constructor and reused for every post.
            /// </summary>
            private Uri _uri;
            private TelemetryClient _telemetryClient;

            /// <summary>
            /// The super event is active only while both this name and the id below are non-blank;
            /// empty strings mean none is running.
            /// </summary>
            private string _superEventName;
            private string? _superEventId;

            // Regex to remove spaces and tab
            private const string NON_ALPHANUMERIC_OR_UNDERSCORE = @"[^0-9A-Za-z_]+";
            // Regex to remove unnecesary underscores. 
            private const string TOO_MANY_UNDERSCORES = @"_{2,}";

            // Azure Application Insights ConnectionStrings
            private const string _nonProdConnectionString = "InstrumentationKey=<non-prod-instrumentation-key>;IngestionEndpoint=https://centralus-2.in.applicationinsights.azure.com/;LiveEndpoint=https://centralus.livediagnostics.monitor.azure.com/;ApplicationId=<non-prod-application-id>";
            private const string _prodConnectionString = "InstrumentationKey=<prod-instrumentation-key>;IngestionEndpoint=https://centralus-2.in.applicationinsights.azure.com/;LiveEndpoint=https://centralus.livediagnostics.monitor.azure.com/;ApplicationId=<prod-application-id>";

            /// <summary>
            /// The order matters: DisableTelemetry is set on the shared active configuration before
            /// the TelemetryClient is created from it, so this client sends nothing until
            /// TrackExceptionWithInfo switches the flag back on.
            /// </summary>
            public AnalyticsService()
            {
                  _OSDetails = Environment.OSVersion.ToString();
                  // Windows 11 starts at build 22000; earlier builds are reported as Windows 10.
                  _OSFriendlyName = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";
                  _OSCulture = GetOSRegionInfo();
                  // With a base address that has no query, the result is the base followed by
                  // ?measurement_id=...&api_secret=..., with both values URL-encoded.
                  _uri = AddUriParameters(GoogleAnalyticsEssentials.BASE_URI, (GoogleAnalyticsEssentials.MEASUREMENT_ID_LABEL, GoogleAnalyticsEssentials.MEASUREMENT_ID), (GoogleAnalyticsEssentials.API_SECRET_LABEL, GoogleAnalyticsEssentials.API_SECRET));

                  TelemetryConfiguration.Active.DisableTelemetry = true;

                  TelemetryConfiguration.Active.ConnectionString = _prodConnectionString;

            _telemetryClient = new TelemetryClient();
            }

            /// <summary>
            /// Returns at once and leaves the HTTP post running in the background. A blank value
            /// adds no eventLabel, and a caller parameter whose key is already a base key, such as
            /// "language", is dropped rather than overwriting it.
            /// </summary>
            public void TrackEvent(string action, string value = "", Dictionary<string, string> parameters = null)
            {
                  var eventParams = BuildEventParams(action);

                  if (!string.IsNullOrWhiteSpace(value))
                        eventParams.Add("eventLabel", TruncateParameter(value));

                  // Once the base parameters are added, add the rest of the ones from the method
                  foreach (var item in parameters ?? new Dictionary<string, string>())
                  {
                        // Base parameters win over caller ones, and this check also keeps Add from
                        // throwing on a duplicate key.
                        if (!eventParams.ContainsKey(item.Key))
                              eventParams.Add(item.Key, item.Value);
                  }

                  // Built fresh for every event, so the client id, user properties and timestamp
                  // reflect the moment of this call.
                  var baseValues = SetBaseEventValues();
                  var eventContents = new Dictionary<string, object>
            {
                { "name", CleanUpEventName(action) },
                { "params", eventParams }
            };

                  // "events" is the list the collector takes, here of one event.
                  baseValues.Add("events", new[] { eventContents });
                  // The task is discarded on purpose; PostDataAsync catches and logs its own
                  // failures, so nothing unobserved escapes.
                  _ = PostDataAsync(action, baseValues);
            }

            public void SetAppVersion(string version)
            {
                  _appVersion = version;
            }

            /// <summary>
            /// Goes on only when the measurement id contains the text checked below. Telemetry is
            /// enabled just around the TrackException call and disabled again, and any failure is
            /// swallowed so reporting can't raise a second error.
            /// </summary>
            public void TrackExceptionWithInfo(string description, Exception ex, bool fellThrough = false)
            {
                  // Only sending Telemetry for production enviroment
                  if (!GoogleAnalyticsEssentials.MEASUREMENT_ID.Contains("G-XXXX"))
                        return;

                  // Surround this entire function in a try catch that does nothingl
                  // This is the last level we want to catch problems. We don't want to 
                  // generate another crash because analytics is broken.
                  try
                  {

                        // Values may be null here, for example ClientID before any event has run
                        // or AppVersion before SetAppVersion.
                        Dictionary<string, string> customProperties = new Dictionary<string, string>
                  {
                        {"ClientID", _clientID},
                        {"AppVersion", _appVersion},
                        {"OSDetails", _OSDetails },
                        {"OSCulture", _OSCulture},
                        {"HandledInDefault", fellThrough.ToString()}
                  };
                        // DisableTelemetry lives on the process-wide active configuration, so this
                        // toggle affects every client built from it, not only this one.
                        TelemetryConfiguration.Active.DisableTelemetry = false;
                        _telemetryClient.TrackException(ex, customProperties);
                        TelemetryConfiguration.Active.DisableTelemetry = true;

                  }
                  catch
                  {

                  }
            }

            /// <summary>
            /// Returns the cached id if there is one; otherwise it reuses the id stored in a file
            /// under the common application data folder, or creates and saves a new one. Any I/O
            /// failure, such as a missing folder, yields a fresh GUID that is cached for the rest
            /// of the run.
            /// </summary>
            private string GetClientId()
            {
                  try
                  {
                        if (_clientID != null)
                              return _clientID;

                        var ralroviaFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GoogleAnalyticsEssentials.RALROVIA_LTD);
                        var ralroviaGuidFilePath = Path.Combine(ralroviaFolderPath, GoogleAnalyticsEssentials.RALROVIA_GUID);

                        if (File.Exists(ralroviaGuidFilePath))
                        {
                              // Strips the braces that the write below adds, so "{abc}" read back
                              // becomes "abc".
                              _clientID = File.ReadAllText(ralroviaGuidFilePath).Replace("{", "").Replace("}", "");
                        }
                        else
                        {
                              // The file holds the GUID wrapped in literal braces, for example
                              // "{1b4e28ba-2fa1-11d2-883f-0016d3cca427}"; the id is sent without
                              // them, as it is when read back.
                              _clientID = Guid.NewGuid().ToString();

                              // We are using StreamWrite as it is more efficient than File.Writing
                              using (StreamWriter fileStream = File.CreateText(ralroviaGuidFilePath))
                              {
                                    fileStream.Write($$"""{{{_clientID}}}""");
                              }
                        }
                  }
                  catch
                  {
                        // Just in case there is some error creating the folder or the file, we don't want that to be an error that makes the analytics fail
                        _clientID = Guid.NewGuid().ToString();

                  }
                  return _clientID;
            }

            /// <summary>
            /// Turns each run of characters other than letters, digits and underscore into one
            /// underscore, collapses repeated underscores, trims underscores at both ends and caps
            /// the result at 40 characters. For example, "Open File (USB)" becomes "Open_File_USB_"
            /// and then "Open_File_USB", and "a_ b" becomes "a__b" and then "a_b".
            /// </summary>
            public static string CleanUpEventName(string originalEventName)
            {
                  var cleanupInitialAction = Regex.Replace(originalEventName.Trim(), NON_ALPHANUMERIC_OR_UNDERSCORE, "_");
                  var cleanupSecondaryAction = Regex.Replace(cleanupInitialAction, TOO_MANY_UNDERSCORES, "_").Trim('_');
                  const int eventLabelMaxLength = 40;
                  return cleanupSecondaryAction.Length > eventLabelMaxLength ? cleanupSecondaryAction.Substring(0, eventLabelMaxLength) : cleanupSecondaryAction;
            }

            /// <summary>
            /// Wraps a value as {"value": x}, the shape the collector expects for each user
            /// property.
            /// </summary>
            private Dictionary<string, object> UserPropsFormatter(object valueContent)
            {
                  return new Dictionary<string, object>
            {
                  { "value", valueContent }
            };
            }

            private Dictionary<string, object> GetCustomUserProperties()
            {
                  string machineId = GetMachineId();

                  return new Dictionary<string, object>
            {
                  { "machine_id", UserPropsFormatter(machineId) },
                  { "os_friendlyname", UserPropsFormatter(_OSFriendlyName) },
            };
            }

            /// <summary>
            /// Reads MachineGuid from the Cryptography key under HKLM\SOFTWARE\Microsoft; a missing
            /// key or value gives an empty string, which is not cached.
            /// </summary>
            private string GetMachineId()
            {
                  if (!string.IsNullOrWhiteSpace(_machineID))
                        return _machineID;

                  // The registry exists on Windows only; other systems send an empty machine id.
                  if (!OperatingSystem.IsWindows())
                        return string.Empty;

                  // The view is chosen from the OS bitness rather than the process's, so a 32-bit
                  // process on 64-bit Windows still reads the 64-bit hive instead of the
                  // redirected one.
                  RegistryKey regKey;

                  // We have to do this special verificaiton due to version and architecture
                  if (Environment.Is64BitOperatingSystem)
                        regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                  else
                        regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                  using (regKey)
                  using (RegistryKey? cryptographyKey = regKey.OpenSubKey($@"{GoogleAnalyticsEssentials.SOFTWARE}\{GoogleAnalyticsEssentials.MICROSOFT}\{GoogleAnalyticsEssentials.CRYPTOGRAPHY}"))
                        _machineID = cryptographyKey?.GetValue(GoogleAnalyticsEssentials.MACHINE_GUID)?.ToString() ?? string.Empty;
                  return _machineID;
            }

            /// <summary>
            /// Keeps at most the first 100 characters with the default limit, so a 150-character
            /// value is cut to 100 and a 60-character one is returned unchanged.
            /// </summary>
            private static string TruncateParameter(string parameterName, int maxLength = 100)
            {
                  return parameterName.Length <= 100 ? parameterName : parameterName.Substring(0, maxLength);
            }

            /// <summary>
            /// Parses any query already on the base address, sets or overwrites each key, and lets
            /// the collection's ToString URL-encode the result.
            /// </summary>
            private static Uri AddUriParameters(string baseUri, params (string key, string value)[] parameters)
            {
                  var uriBuilder = new UriBuilder(baseUri);
                  var query = HttpUtility.ParseQueryString(uriBuilder.Query);

                  foreach (var (key, value) in parameters)
                  {
                        query[key] = value;
                  }

                  uriBuilder.Query = query.ToString();

                  return uriBuilder.Uri;
            }

            /// <summary>
            /// The same id fills both client_id and user_id, so the collector sees one user per
            /// stored id.
            /// </summary>
            private Dictionary<string, object> SetBaseEventValues()
            {
                  Dictionary<string, object> baseParams = new Dictionary<string, object>();

                  // Client ID
                  var clientId = GetClientId();
                  var customProperties = GetCustomUserProperties();

                  baseParams.Add("client_id", clientId);
                  baseParams.Add("user_id", clientId);
                  baseParams.Add("user_properties", customProperties);

                  // Milliseconds since the Unix epoch times 1000 give microseconds, for example
                  // 1,234 ms becomes 1,234,000; sub-millisecond precision is always zero.
                  var time = (((DateTimeOffset)DateTime.UtcNow).ToUnixTimeMilliseconds()) * 1000;
                  baseParams.Add("timestamp_micros", time.ToString());
                  baseParams.Add("non_personalized_ads", true);

                  return baseParams;
            }

            /// <summary>
            /// eventName here is the raw action cut to 100 characters, while the event's top-level
            /// name is the cleaned 40-character form. language is read from the calling thread's
            /// culture at call time, but osRegion is fixed when the service is constructed.
            /// </summary>
            private Dictionary<string, object> BuildEventParams(string action)
            {
                  var valuesDictionary = new Dictionary<string, object>
            {
                 { "appVersion", "ElmeVio - " + _appVersion},
                 { "appName", GoogleAnalyticsEssentials.MAGICCARD_HUB_NAME },
                 { "eventCategory",  GoogleAnalyticsEssentials.MAGICCARD_HUB_NAME },
                 { "eventName", TruncateParameter(action) },
                 { "engagement_time_msec", 1 },
                 { "language", Thread.CurrentThread.CurrentCulture.Name },
                 { "osWithVersion", _OSDetails },
                 { "osRegion", _OSCulture}

            };

                  // Include Super Event into event params
                  if (!string.IsNullOrWhiteSpace(_superEventName) && !string.IsNullOrWhiteSpace(_superEventId))
                  {
                        valuesDictionary.Add("superEventName", _superEventName);
                        valuesDictionary.Add("superEventInstance", _superEventId);
                  }

                  return valuesDictionary;
            }

            /// <summary>
            /// Gives the English region name of the current culture, for example "United Kingdom"
            /// for en-GB, taken once in the constructor.
            /// </summary>
            private string GetOSRegionInfo()
            {
                  var osCulture = CultureInfo.CurrentCulture;

                  // Create RegionInfo for OS Culture
                  var regionInfo = new RegionInfo(osCulture.Name);
                  return regionInfo.EnglishName;
            }

            /// <summary>
            /// Posts the serialized payload with a new HttpClient for each call, disposed once the
            /// post finishes.
            /// </summary>
            private async Task PostDataAsync(string action, Dictionary<string, object> values)
            {
                  try
                  {
                        var content = new StringContent(JsonConvert.SerializeObject(values), Encoding.UTF8, "application/json");

                        using (var httpClient = new HttpClient())
                        {
                              httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_OSDetails);

                              // The response status is not checked; only a thrown exception
                              // reaches the log, tagged with the action name.
                              await httpClient.PostAsync(_uri, content).ConfigureAwait(false);
                        }
                  }
                  catch (Exception ex)
                  {
                        // If there is an error while posting the analytics event 
                        this.GetLogger().Error($"Error sending Analytics for event {action}", ex);
                  }
            }

            /// <summary>
            /// Super events don't nest: while one is active, this returns null and the running one
            /// keeps its name and id. Otherwise the caller must dispose the returned handle to end
            /// it.
            /// </summary>
            public IDisposable? StartSuperEvent(string superEventName)
            {
                  // If there is another SuperEvent created, do nothing so there is a super
                  // even going on.
                  if (!string.IsNullOrWhiteSpace(_superEventId) || !string.IsNullOrWhiteSpace(_superEventName))
                        return null;

                  _superEventName = superEventName;
                  _superEventId = Guid.NewGuid().ToString();

                  return new AnalyticsSuperEventHelper(this);
            }

            /// <summary>
            /// Passing empty strings ends the super event, because BuildEventParams and
            /// StartSuperEvent both treat blank values as none.
            /// </summary>
            internal void SetSuperEventValues(string eventName, string eventId)
            {
                  _superEventId = eventId;
                  _superEventName = eventName;
            }
      }

      /// <summary>
      /// Ends a super event when disposed. The finalizer path passes false and clears nothing, so a
      /// handle that is never disposed leaves the super event attached to later events.
      /// </summary>
      internal class AnalyticsSuperEventHelper : IDisposable
      {
            internal AnalyticsService Service
            {
                  get; set;
            }

            internal AnalyticsSuperEventHelper(AnalyticsService service)
            {
                  Service = service;
            }

            ~AnalyticsSuperEventHelper()
            {
                  Dispose(false);
            }

            public void Dispose()
            {
                  Dispose(true);
            }

            public void Dispose(bool dispose)
            {
                  if (dispose)
                        Service?.SetSuperEventValues(string.Empty, string.Empty);
            }
      }
}
