/*
 * Bootstraps the Windows desktop app. CreateMauiApp prepares a machine-wide data folder, logging,
 * the WebView2 user-data folder and an availability flag, then hooks window lifecycle events,
 * migrates the local database, loads settings and registers singleton services before building the
 * app. Shared static state links the parts: CloseFunction, UpdateFunctions and RunUpdatesOnClose
 * are set through SetCloseFunction and SetUpHUBUpdateOnClose and read by the window Closing
 * handler. HandleAppAction runs when an instance is activated; it brings windows forward and opens
 * a ".card" file, taken first from the startup arguments and then from another instance's key.
 * FirmwareUpdateNotifier runs on a timer, compares each connected printer's firmware with the
 * latest published version, and raises a notification and a toast when the printer's version is
 * older.
 */
using Azure;
using BlazorBootstrap;
using CommunityToolkit.Maui;
using log4net;
using log4net.Config;
using ElmeVio.APIServices;
using ElmeVio.APIServices.Interfaces;
using ElmeVio.Components;
using ElmeVio.Data;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Settings;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Notifications;
using ElmeVio.Pages.Cards;
using ElmeVio.Platforms.Windows;
using ElmeVio.Printer;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Platform;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Microsoft.Extensions.DependencyInjection;

namespace ElmeVio
{
    public static partial class MauiProgram
    {
        #region Properties

        /// <summary>
        /// Awaited one by one, in order, by the Closing handler, and only when RunUpdatesOnClose is
        /// true. Their ConfirmationResult values are ignored.
        /// </summary>
        public static List<Func<Task<ConfirmationResult>>> UpdateFunctions { get; set; } = [];
        public static bool RunUpdatesOnClose { get; set; } = false;
        /// <summary>
        /// Starts true. CreateMauiApp sets it to false when the runtime reports no version string
        /// or the version query throws.
        /// </summary>
        public static bool WebView2Available { get; set; } = true;
        /// <summary>
        /// SetGtagBuild overwrites this during CreateMauiApp, so after startup it holds
        /// Constants.RELEASE.
        /// </summary>
        public static string EnvironmentBuild { get; set; } = Constants.DEBUG;
        public static bool FirstLaunch { get; set; } = false;
        /// <summary>
        /// Checked only once, at startup. Creating EnableDevBuild.json later has no effect until
        /// the next launch.
        /// </summary>
        public static bool AllowTestAutomation { get; private set; } = false;

        #endregion Properties

        #region Fields

        /// <summary>
        /// Null until BuildAppDataPath fills it. After that, the cached value is reused for the
        /// life of the process.
        /// </summary>
        public static string AppDataPath = null;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MauiProgram));
        /// <summary>
        /// When set, the Closing handler awaits it first and leaves the window open if it returns
        /// Cancel.
        /// </summary>
        private static Func<Task<ConfirmationResult>> CloseFunction = null;
        /// <summary>
        /// Captured once in CreateMauiApp. HandleAppAction reads it and then empties it, so the
        /// startup card is opened at most once.
        /// </summary>
        private static string[]? commandLineArgs = null;

        #endregion Fields

        #region Methods

        public static MauiApp CreateMauiApp()
        {
            // Must run before SetupLogging, because the log folder is combined from AppDataPath
            // and Path.Combine throws on a null argument.
            BuildAppDataPath();

            SetupLogging();

            AllowTestAutomation = File.Exists(ElmeVio.Data.Constants.GetLocalApplicationDataDirectory("EnableDevBuild.json"));

            commandLineArgs = Environment.GetCommandLineArgs();

            _logger.Info("Setting up Environment Variable for WebView2");
            // The variable is set on this process before the builder exists, so WebView2 controls
            // created later use a per-user folder under local app data. AppDataPath, by contrast,
            // lives under common app data.
            var webView2Directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.RENREREL_HUB_NAME);
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", webView2Directory);

            // Read back only so the effective value can be logged.
            var envVar = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");

            _logger.Info("WEBVIEW2_USER_DATA_FOLDER Environment Variable is set to " + envVar);
            _logger.Info($"The '{webView2Directory}' directory exists?: {Directory.Exists(webView2Directory)}");

            try
            {
                // A null or empty version, or any exception from the query, marks WebView2 as
                // unavailable. The exception is swallowed so startup continues.
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                WebView2Available = !string.IsNullOrEmpty(version);
                var versionString = version == null ? "null" : version;
                _logger.Info("Edge WebView2 version is " + versionString + ".");
            }
            catch
            {
                WebView2Available = false;
            }

            var builder = MauiApp.CreateBuilder();

            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                })
                .ConfigureLifecycleEvents(windows =>
                    {
                        windows.AddWindows(windowsLifecycleBuilder =>
                        {
                            windowsLifecycleBuilder.OnWindowCreated(window =>
                            {
                                // The handler is an async lambda. e.Cancel must be set before its
                                // first await, because the close is decided when the handler
                                // returns. Shutdown then proceeds in this order: close check,
                                // closing dialog, wait for printer polling, end other instances,
                                // run updates, and finally Quit.
                                window.GetAppWindow().Closing += async (s, e) =>
                                {
                                    e.Cancel = true;
                                    if(CloseFunction != null)
                                    {
                                        var r = await CloseFunction.Invoke();
                                        // The native close was already cancelled, so returning
                                        // here keeps the window open.
                                        if (r == ConfirmationResult.Cancel) return;
                                    }

                                    await DialogManager.Instance.ShowClosingDialog();

                                    await PrinterService.Instance.WaitForPollingToFinish();
                                    // Every other registered instance of the app has its process
                                    // killed, so only this one remains to quit.
                                    foreach (var aInstance in AppInstance.GetInstances())
                                    {
                                        // If this is the instance that is currently running, skip it.
                                        if (aInstance.IsCurrent)
                                        {
                                            continue;
                                        }

                                        // You can use this information to kill the instance's process.
                                        Process process = Process.GetProcessById((int)aInstance.ProcessId);
                                        process.Kill();
                                    }

                                    if (RunUpdatesOnClose)
                                    {
                                        if (UpdateFunctions?.Count > 0)
                                        {
                                            foreach (var updateFunc in UpdateFunctions)
                                            {
                                                await updateFunc.Invoke();
                                            }
                                        }
                                    }

                                    Application.Current?.Quit();
                                };
                            });

                            // Handles window messages 561 and 562. Any other message ID is
                            // ignored.
                            windowsLifecycleBuilder.OnPlatformMessage((window, args) =>
                            {
                                if (args.MessageId == 561)
                                {
                                    // The handler walks from the native window to the MAUI
                                    // MainPage, then to its BlazorWebView, then to the platform
                                    // WebView2. If any step fails to match, it does nothing.
                                    var w = window.GetWindow();
                                    if (w != null)
                                    {
                                        // cast MainPage
                                        if ((w.Content as MainPage)?.Content is BlazorWebView blazorWebView)
                                        {
                                            // cast handler
                                            if (blazorWebView.Handler?.PlatformView is WebView2 webView2)
                                            {
                                                var margin = webView2.Margin;

                                                // Thickness(double) sets all four sides to the
                                                // value. The changed margin forces a layout pass,
                                                // and the original margin is restored right after,
                                                // so no lasting change remains.
                                                webView2.Margin = new Microsoft.UI.Xaml.Thickness(webView2.Margin.Left + 1);
                                                webView2.UpdateLayout();

                                                webView2.Margin = margin;
                                            }
                                        }
                                    }
                                }
                                else if (args.MessageId == 562)
                                {
                                    var w = window.GetAppWindow();
                                    if (w != null)
                                    {
                                        var original = w.Size;
                                        // The window is widened by one pixel and then set back to
                                        // its original size, which produces two resize passes and
                                        // the same final size.
                                        w.Resize(new Windows.Graphics.SizeInt32(original.Width + 1, original.Height));
                                        w.Resize(new Windows.Graphics.SizeInt32(original.Width, original.Height));
                                    }
                                }
                            });

                            // A further launch that activates this instance, such as opening a
                            // file with the app, routes into HandleAppAction.
                            windowsLifecycleBuilder.OnAppInstanceActivated((sender, e) =>
                            {
                                HandleAppAction();
                            });
                        });
                    }
                );
            SetGtagBuild();
            // Runs before SettingsManager.LoadSettings, so the database path is set and migrations
            // are applied before settings load.
            SetupDatabase();

            SettingsManager.LoadSettings();

            builder.Services.AddSingleton<PrinterService>();

            builder.Services.AddSingleton<CardService>();

            builder.Services.AddSingleton<SpreadsheetService>();

            builder.Services.AddSingleton<PageHistoryState>();

            builder.Services.AddSingleton<NotificationService>();

            builder.Services.AddSingleton<AnalyticsService>();

            builder.Services.AddSingleton<IHKWebAPIService, HKWebAPIService>();

            builder.Services.AddSingleton<INotificationRepo<NotificationBase>, NotificationRepo>();
            builder.Services.AddSingleton<INotificationService<NotificationBase>, Notifications.NotificationService>();

            builder.Services.AddSingleton<ICrmService, CrmService>();

            // The container creates each of the other registrations on first resolution. This
            // EyedropperTool instance, however, is constructed right here during startup.
            builder.Services.AddSingleton<IEyeDropperTool>(new EyedropperTool());

            builder.Services.AddMauiBlazorWebView();

            builder.Services.AddBlazorBootstrap();

            return builder.Build();
        }

        /// <summary>
        /// Searches the window's visual tree for the first WebView2 and waits until its core is
        /// initialized before opening the dev tools. It does nothing if the content isn't a
        /// FrameworkElement or no WebView2 is found.
        /// </summary>
        public static async Task ShowDevTools(Microsoft.UI.Xaml.Window window)
        {
            if (window.Content is Microsoft.UI.Xaml.FrameworkElement rootElement)
            {
                var webView2Control = FindChild<WebView2>(rootElement);
                if (webView2Control != null)
                {
                    await webView2Control.EnsureCoreWebView2Async();
                    webView2Control.CoreWebView2.OpenDevToolsWindow();
                    webView2Control = null;
                }
            }
        }

        public static void SetGtagBuild()
        {
            // Sets the release value unconditionally; there is no branch for other builds.
            EnvironmentBuild = Constants.RELEASE;
        }

        /// <summary>
        /// Brings every window forward and then opens a pending card file. It returns early,
        /// without consuming commandLineArgs, when the current application isn't App.
        /// </summary>
        public static void HandleAppAction()
        {
            // look through the application's windows and move them to the top
            if (Microsoft.Maui.Controls.Application.Current is App app)
            {
                var mainPage = app.MainPage as MainPage;

                foreach (var window in app.Windows)
                {
                    var page = window.Page;
                    if (page != null)
                    {
                        if (page is Shell shell)
                            page = shell.CurrentPage;

                        // Each window's work is dispatched but not awaited, so the card-opening
                        // code below can run before the windows come forward. The 100 ms delay
                        // gives a closing window time to finish first.
                        page.Dispatcher.DispatchAsync(async () =>
                        {
                            //delay for when window is closing
                            await Task.Delay(100);

                            try
                            {
                                var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(window.Handler.PlatformView);
                                var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
                                var appWindow = AppWindow.GetFromWindowId(windowId);
                                var presenter = appWindow.Presenter as OverlappedPresenter;

                                if (presenter != null)
                                {
                                    // Turning always-on-top on and then off raises the window
                                    // above others without leaving it topmost. Restore also brings
                                    // it back if it was minimized or maximized.
                                    presenter!.IsAlwaysOnTop = true;
                                    presenter!.IsAlwaysOnTop = false;
                                    presenter!.Restore();
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Error handling app action", ex);
                            }
                        });
                    }
                }
            }
            else
            {
                return;
            }

            // The match is case-insensitive. For example, args ["ElmeVio.exe",
            // "D:\\Labels\\Box.CARD"] select the second entry. The array is emptied afterwards so
            // later activations don't reopen the same file.
            var arg = commandLineArgs?.FirstOrDefault(a => a.ToLower().Contains(".card")) ?? string.Empty;
            commandLineArgs = [];
            if (string.IsNullOrWhiteSpace(arg))
            {
                // Get activation arguments for second instance
                if (AppInstance.GetInstances().FirstOrDefault(i => i.Key.ToLower().Contains(".card")) is AppInstance aInstance)
                {
                    _logger.Info("Opening card from other instance: " + aInstance.Key);
                    arg = aInstance.Key;
                }
            }

            if (!string.IsNullOrWhiteSpace(arg))
            {
                _logger.Info("Opening card from command line args: " + arg);

                // If an editor is open, it asks to save first and opens the file unless the user
                // cancels, waiting synchronously on both calls. Otherwise it loads the card
                // through CardService and navigates to the designer.
                if(CardEditor.Instance != null)
                {
                    var r = CardEditor.Instance.AskToSave().GetAwaiter().GetResult();
                    if (r != ConfirmationResult.Cancel)
                    {
                        CardEditor.Instance.OpenExternal(arg).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    CardService.Instance.Open(arg);

                    Main.Instance.HelpNavigate("/carddesign/designer");
                }
            }
        }

        /// <summary>
        /// Replaces any earlier function. Passing null removes the pre-close check.
        /// </summary>
        public static void SetCloseFunction(Func<Task<ConfirmationResult>> closeFunction)
        {
            CloseFunction = closeFunction;
        }

        internal static void SetUpHUBUpdateOnClose()
        {
            RunUpdatesOnClose = true;
            // ShutdownApp is added only when the list is empty, so repeated calls don't register
            // it twice. RunUpdatesOnClose is still set on every call.
            if (UpdateFunctions?.Count == 0)
            {
                UpdateFunctions?.Add(Main.Instance.ShutdownApp);
            }
        }

        /// <summary>
        /// Subscribed to MauiExceptions.UnhandledException in SetupLogging. Network failures and
        /// cancellations are dropped silently; everything else is logged. Any
        /// OperationCanceledException, which includes TaskCanceledException, falls in the dropped
        /// group.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e != null)
            {
                if (e.ExceptionObject is Exception ex)
                {
                    if (ex is RequestFailedException ||
                        ex is HttpRequestException ||
                        ex is System.Net.Sockets.SocketException ||
                        ex is OperationCanceledException ||
                        (ex is AggregateException aggEx && aggEx.InnerException is System.Net.Sockets.SocketException) ||
                        (ex is System.Net.Sockets.SocketException sockEx && sockEx.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound) ||
                        (ex is TaskCanceledException taskCEx && taskCEx.Source != null && taskCEx.Source.Contains("System.Net.Http"))
                        )
                    {
                        // do nothing
                    }
                    else
                    {
                        _logger.Error("Unhandled exception: ", ex);
                    }
                }
            }
        }

        private static void SetupLogging()
        {
            var localLogsFolder = Path.Combine(AppDataPath, Constants.LOGS);
            Directory.CreateDirectory(localLogsFolder);
            // The global properties are set before XmlConfigurator.Configure, so a log4net
            // configuration that refers to logsFolder or debugTag can resolve them when appenders
            // are created.
            GlobalContext.Properties["logsFolder"] = localLogsFolder;
            var logFilePath = Path.Combine(localLogsFolder, "ElmeVio.log");
            GlobalContext.Properties["debugTag"] = string.Empty;
            if (!File.Exists(logFilePath))
            {
                // Creates an empty log file when none exists and disposes the returned stream
                // immediately, so the handle is released before log4net opens the file.
                File.Create(logFilePath)?.Dispose();
            }
            XmlConfigurator.Configure();

            var versionName = Microsoft.Maui.ApplicationModel.AppInfo.Version.ToString(3);
            var version = "Version " + versionName;
            string newLine = Environment.NewLine + "**************************************" + Environment.NewLine;
            _logger.Info($"{newLine}ElmeVio, {version}, started.");
            MauiExceptions.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Logs applied and pending migrations, then applies the pending ones. Any failure is
        /// logged and swallowed, so the app still starts. DefaultDbPath is assigned before the
        /// context is opened, so it stays set even if migration fails.
        /// </summary>
        private static void SetupDatabase()
        {
            try
            {
                _logger.Info("Setting up database.");
                var dbPath = BuildDatabasePath();
                RepositoryBase.DefaultDbPath = dbPath;
                using (var dbContext = new RalroViaDataContext(dbPath))
                {
                    dbContext.Database.GetAppliedMigrations().ToList().ForEach(m => _logger.Info("Applied migration: " + m));
                    dbContext.Database.GetPendingMigrations().ToList().ForEach(m => _logger.Info("Pending migration: " + m));

                    // Apply migrations
                    dbContext.Database.Migrate();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred when setting up the database.", ex);
            }
        }

        private static string BuildDatabasePath()
        {
            // Calling BuildAppDataPath again reuses the cached path and recreates the directory if
            // it has been removed since startup.
            return Path.Combine(BuildAppDataPath(), Constants.ELMEVIO_DB);
        }

        private static string BuildAppDataPath()
        {
            if(string.IsNullOrWhiteSpace(AppDataPath))
            {
                var commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The path is built under the machine-wide common application data folder, so
                // every user on the machine shares the same data and database.
                AppDataPath = Path.Combine(commonAppDataPath, Constants.RALROVIA_LTD, Constants.RENREREL_HUB_NAME);
            }

            if (!Directory.Exists(AppDataPath))
            {
                Directory.CreateDirectory(AppDataPath);
            }

            return AppDataPath;
        }

        #endregion Methods
    }

    public class FirmwareUpdateNotifier
    {
        #region Fields

        /// <summary>
        /// Holds the dependencies passed to Start. CheckForUpdate does nothing while any of the
        /// three it checks is still null.
        /// </summary>
        private ILog _logger = LogManager.GetLogger(typeof(FirmwareUpdateNotifier));

        private INotificationService<NotificationBase> _notificationService;
        private PrinterService PrinterService;
        private IHKWebAPIService _hKWebAPIService;
        private ICrmService _crmService;

        /// <summary>
        /// Kept in a field so the timer stays referenced. The first check runs two minutes after
        /// Start, and later checks run every 24 hours.
        /// </summary>
        private Timer? _dailyTimer;

        #endregion Fields

        #region Events

        /// <summary>
        /// Raised once for each printer found to be out of date. The returned handler tasks are not
        /// awaited.
        /// </summary>
        internal static event Func<ElmeVio.Components.HubToasts.HubToastMessage, Notifications.UpdateNotification, Task>? UpdateDetected;

        #endregion Events

        #region Methods

        /// <summary>
        /// Stores the services used by the checks and starts the timer. It must be called before
        /// CheckForUpdate can do anything.
        /// </summary>
        internal void Start(INotificationService<NotificationBase> notifications,
            PrinterService printerMgmt,
            IHKWebAPIService hKWebAPIService,
            ICrmService crmService)
        {
            _notificationService = notifications;
            PrinterService = printerMgmt;
            _hKWebAPIService = hKWebAPIService;
            _crmService = crmService;

            _dailyTimer = new Timer(async _ =>
            {
                await CheckForUpdate();
            }, null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(24));
        }

        internal async Task CheckForUpdate()
        {
            try
            {
                if (PrinterService == null || _crmService == null || _hKWebAPIService == null)
                {
                    return;
                }

                // Printers are checked one after another on a thread-pool thread. A failure in one
                // printer's check is caught inside CheckFirmwareInfo, so the remaining printers
                // are still checked.
                await Task.Run(async () =>
                {
                    foreach (var printerInfo in PrinterService.ConnectedAndSetupPrinters)
                    {
                        await CheckFirmwareInfo(printerInfo);
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting firmware versions for printers.", ex);
            }
        }

        /// <summary>
        /// Reads the printer's firmware version and looks up the latest version for its model by
        /// display name. If the printer's version is older, it stores a notification and raises
        /// UpdateDetected.
        /// </summary>
        private async Task CheckFirmwareInfo(PrinterInfo printerInfo)
        {
            try
            {
                var currentFW = await printerInfo.Printer.Read("id-version-system");

                if (string.IsNullOrWhiteSpace(currentFW))
                {
                    return;
                }

                // The serial check is awaited before the lookup, but its result is not used here.
                await _crmService.SerialCheckRequest(printerInfo.Model.Serial);
                var latestFW = await _hKWebAPIService.GetLatestFirmware(printerInfo.ModelInfo.DisplayName);

                // An empty value or "0" is treated as no published firmware, so the check stops
                // here.
                if (string.IsNullOrWhiteSpace(latestFW) || latestFW == "0") return;

                Version currentFWVersion = new(currentFW);
                Version latestFWVersion = new(latestFW);

                // Version compares its components as numbers, so a printer on "1.9.2" is older
                // than a published "1.10.0" and gets a notification. A string that Version can't
                // parse throws and is logged with only its message.
                if (currentFWVersion < latestFWVersion)
                {
                    var updateNotification = await AddUpdateNotification(currentFWVersion, latestFWVersion, printerInfo);

                    UpdateDetected?.Invoke(CreateToastMessage(updateNotification), updateNotification);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error checking firmware version for printer {printerInfo.Model.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds and stores a firmware notification for one printer. A new Id is generated on each
        /// call, so each detection creates a separate notification object.
        /// </summary>
        private async Task<UpdateNotification> AddUpdateNotification(Version currentVersion, Version latestVersion, PrinterInfo printerInfo)
        {
            var updateNotification = new UpdateNotification()
            {
                NotificationTitle = Resources.Localizations.FirmwareUpdateAvailable,
                NotificationMessage = string.Format(Resources.Localizations.FWUpdateToastMessage, latestVersion, printerInfo.Model.Name),
                NewVersion = latestVersion.ToString(),
                OldVersion = currentVersion.ToString(),
                ComponentName = $"Firmware_{printerInfo.Model.Serial}",
                UpdateType = UpdateType.Firmware,
                Action = $"{Resources.Localizations.FWGetStarted}|{typeof(FirmwareUpdateNotifier).AssemblyQualifiedName}|{nameof(OpenStartWebsite)}",
                Id = Guid.NewGuid(),
                CreationDateTime = DateTime.Now,
                IsTiedToAccount = false,
                IsDismissed = false,
            };

            await _notificationService.NewNotificationToAdd(updateNotification);

            return updateNotification;
        }

        private Components.HubToasts.HubToastMessage CreateToastMessage(UpdateNotification updateNotification)
        {
            // AutoHide is false, so the warning toast stays on screen until the user closes it.
            return new Components.HubToasts.HubToastMessage
            {
                Title = updateNotification.NotificationTitle,
                Type = BlazorBootstrap.ToastType.Warning,
                Message = updateNotification.NotificationMessage,
                AutoHide = false,
                IconName = IconName.ExclamationTriangleFill
            };
        }

        /// <summary>
        /// Referenced by name in the notification's Action string. UseShellExecute must be true for
        /// the web address to open in the default browser instead of being started as a program
        /// file.
        /// </summary>
        internal static void OpenStartWebsite()
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://start.ralrovia.example",
                UseShellExecute = true
            });
        }

        #endregion Methods
    }
}
