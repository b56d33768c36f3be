/*
 * Keeps the app's settings in one static HubSettings, read from and written to indented
 * settings.json in the local application data directory. LoadSettings maps the language "en" to
 * "en-GB", records the running version and decides whether the welcome dialog shows, creating
 * default settings on first run. SaveSettings reports changed fields to analytics, then replaces
 * Current. Each path that sets Current writes the file and then raises OnSettingsUpdated.
 */
using ElmeVio.APIServices;
using System.Text.Json;

namespace ElmeVio.Data.Settings
{
    public class SettingsManager
    {
        public static string SettingsPath => Constants.GetLocalApplicationDataDirectory("settings.json");
        /// <summary>
        /// Null until LoadSettings or SaveSettings assigns it.
        /// </summary>
        public static HubSettings Current { get; private set; }
        /// <summary>
        /// Raised only after a write to the file, never on a plain read.
        /// </summary>
        public static event Action OnSettingsUpdated;
        /// <summary>
        /// Held only in memory here, apart from the ShowWelcomeDialog value kept in the file.
        /// </summary>
        public static bool WelcomeDialogDisplayed { get; set; } = false;

        /// <summary>
        /// When null, SaveSettings skips all analytics reporting.
        /// </summary>
        public static AnalyticsService AnalyticsService { get; set; } = null;

        public static void SaveSettings(HubSettings settings)
        {
            // Runs before Current is replaced, because it compares the old Current with the new
            // settings.
            ReportAnalyticsForChangedSettings(settings);

            Current = settings;
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
            OnSettingsUpdated?.Invoke();
        }

        /// <summary>
        /// Compact JSON with no indentation, unlike the file written to disk.
        /// </summary>
        public static string GetCurrentSettingsJson()
        {
            return JsonSerializer.Serialize(Current);
        }

        public static void LoadSettings()
        {
            string currentVersion = AppInfo.Current.VersionString;

            if (File.Exists(SettingsPath))
            {
                // Case-insensitive matching lets property names in any casing load.
                Current = JsonSerializer.Deserialize<HubSettings>(File.ReadAllText(SettingsPath),
                                                                  new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // The new "en-GB" value reaches the file through the UpdateWelcomeDialog write
                // that follows on both branches.
                if (Current.Language == "en")
                {
                    HubSettings updatedSettings = Current;
                    updatedSettings.Language = "en-GB";
                    Current = updatedSettings;
                }

                // App updated: always show welcome dialog once after a version change
                if (Current.LastRunVersion != currentVersion)
                {
                    // Forces the dialog on, so a user who turned it off still sees it once after a
                    // version change.
                    UpdateWelcomeDialog(showWelcomeDialog: true, currentVersion: currentVersion);
                    return;
                }
                
                // With the same version, null leaves a saved true unchanged and false keeps false,
                // so the flag stays as saved, but the file is still rewritten and the event
                // raised.
                UpdateWelcomeDialog(showWelcomeDialog: Current.ShowWelcomeDialog ? null : false, currentVersion: currentVersion);

                return;
            }

            // With no file yet, this is the first run. Defaults are written straight away with this
            // version, so the next load takes the same-version branch above.
            MauiProgram.FirstLaunch = true;
            // On first run the settings take the HubSettings defaults.
            Current = new HubSettings() { LastRunVersion = currentVersion };
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
            OnSettingsUpdated?.Invoke();
        }

        /// <summary>
        /// Sends one event per differing field, carrying the new value, with booleans sent as "ON"
        /// or "OFF". Fields not listed here never produce an event.
        /// </summary>
        private static void ReportAnalyticsForChangedSettings(HubSettings changedSettings)
        {
            if (AnalyticsService == null)
                return;

            if (Current.Language != changedSettings.Language)
                AnalyticsService.TrackEvent("Language_Set", changedSettings.Language);

            if (Current.UnitsOfMeasurement != changedSettings.UnitsOfMeasurement)
                AnalyticsService.TrackEvent("Units_Set", changedSettings.UnitsOfMeasurement);

            if (Current.ShowJPEGWarning != changedSettings.ShowJPEGWarning)
                AnalyticsService.TrackEvent("JPG_Warning_Set", changedSettings.ShowJPEGWarning ? "ON" : "OFF");

            if (Current.ShowXtended140Warning != changedSettings.ShowXtended140Warning)
                AnalyticsService.TrackEvent("Xtended_Warning_Set", changedSettings.ShowXtended140Warning ? "ON" : "OFF");

            if (Current.Snapping != changedSettings.Snapping)
                AnalyticsService.TrackEvent("Snapping_Set", changedSettings.Snapping ? "ON" : "OFF");

            if (Current.ShowAllCardSizes != changedSettings.ShowAllCardSizes)
                AnalyticsService.TrackEvent("Show_Sizes_Set", changedSettings.ShowAllCardSizes ? "ON" : "OFF");

            if (Current.DefaultCardFolder != changedSettings.DefaultCardFolder)
                AnalyticsService.TrackEvent("Default_Folder_Set", changedSettings.DefaultCardFolder);
        }

        /// <summary>
        /// A null showWelcomeDialog leaves the saved flag as it is, while LastRunVersion is always
        /// updated. The method then writes the file and raises the event like SaveSettings, but
        /// reports no analytics.
        /// </summary>
        private static void UpdateWelcomeDialog(bool? showWelcomeDialog, string currentVersion)
        {
            HubSettings updatedSettings = Current;

            if (showWelcomeDialog != null)
                updatedSettings.ShowWelcomeDialog = showWelcomeDialog.Value;

            updatedSettings.LastRunVersion = currentVersion;

            Current = updatedSettings;
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
            OnSettingsUpdated?.Invoke();
        }
    }
}
