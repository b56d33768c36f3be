/*
 * Main layout code-behind for the Blazor app. At start it applies the saved language as the thread
 * culture and, once per process, hands the analytics service to the settings and utility helpers
 * and sends launch events in the background. It drives two offcanvas panels: a notifications panel
 * and a settings panel. While the notifications panel is open, it subscribes to the printer
 * service's scan-complete event, so each scan replaces the printer snapshot and reloads
 * undismissed notifications, newest first. Notification actions (dismiss, delete, delete all,
 * retry, cancel, custom update actions) persist through the notification service, then edit the
 * in-memory list and re-render. Other code can reach the layout through the static Instance, for
 * example to show or fade the dark overlay.
 */
using BlazorBootstrap;
using ElmeVio.Components.HubToasts;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Settings;
using ElmeVio.Notifications;
using ElmeVio.Printer;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.ApplicationModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;
using ElmeVio.Resources;
using ElmeVio.APIServices;

namespace ElmeVio.Components;
    public partial class MainLayout
{
    #region Fields
    /// <summary>
    /// CSS class used during the overlay fade-out. It holds the fade class for the 500 ms of
    /// RemoveDarkOverLay and is empty otherwise.
    /// </summary>
    private string fader = "";
    /// <summary>
    /// CSS class that shows or hides the overlay: "d-none" when hidden, "d-show" once
    /// UpdateDarkOverlayVisibility turns it on.
    /// </summary>
    private string bootstrapToggle = "d-none";
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MainLayout));

    /// <summary>
    /// Last requested overlay state. It is compared with each new request so that repeated calls
    /// with the same value do nothing.
    /// </summary>
    private bool isDarkOverlayVisible = false;

    
    /// <summary>
    /// Notifications shown in the panel. It holds only undismissed ones, newest first, and is
    /// reloaded when the panel opens, on each scan while it is open, and after a custom action.
    /// </summary>
    List<INotification> _notificationList = new();
    /// <summary>
    /// Printer snapshot that CanCancelError, CanRetryError and GetAssociatedPrinterName search by
    /// serial number.
    /// </summary>
    List<PrinterInfo> _printersList = new();

    [Inject] private ToastService ToastService { get; set; } = null!;
    [Inject] INotificationService<NotificationBase> _notificationService { get; set; } = null!;
    [Inject] AnalyticsService AnalyticsService { get; set; } = null!;
    [Inject] CardService _cardFileManager { get; set; } = null!;
    [Inject] private ElmeVio.Printer.PrinterService PrinterService { get; set; }



    /// <summary>
    /// Raised by RetryError and CancelError while they clear a printer error. A scan arriving in
    /// that window then leaves the list alone instead of reloading it and bringing back the
    /// notification that was just removed.
    /// </summary>
    private bool _syncingPaused = false;
    /// <summary>
    /// Static, so launch analytics and the wiring of the analytics service into SettingsManager and
    /// Utilities happen once per process, even if the layout is created again.
    /// </summary>
    private static bool _initialAnalytics = false;

    #endregion

    #region Public Properties
    /// <summary>
    /// Set to the most recently initialized layout in OnInitialized; null before that.
    /// </summary>
    public static MainLayout? Instance { get; private set; } = null;

    public NavMenu NavMenuRef { get; set; }

    private Offcanvas _offcanvas = null!;
    private Offcanvas settingsCanvas = null!;
    private SettingsMenu settingsMenu = null!;
    private HubToastStack _toastStack = null!;

    /// <summary>
    /// Written only by CanvasIsShown and CanvasIsHidden. OnToggleCanvas reads it to choose between
    /// hiding and showing, and between unsubscribing and subscribing.
    /// </summary>
    public bool IsOffcanvasExpanded { get; private set; }

    /// <summary>
    /// Written by OnSettingsOpened and OnSettingsClosed; OnToggleSettings reads it to choose the
    /// direction.
    /// </summary>
    public bool IsSettingsExpanded { get; private set; }
    #endregion


    #region Lifecycle Methods
    protected override void OnInitialized()
    {
        Instance = this;

        // Initially setting the language upon app launch
        CultureInfo culture = new CultureInfo(SettingsManager.Current.Language);
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        // Setting the defaults as well as the current thread gives threads that have not set their
        // own culture the saved language for localized resources too.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // A language chosen in the settings panel re-renders the layout (the panel's title) and the page.
        SettingsManager.OnSettingsUpdated += () => InvokeAsync(StateHasChanged);

        if (!_initialAnalytics)
        {
            AnalyticsService.SetAppVersion(AppInfo.Current.Version.ToString(3));
            // Each helper is filled only when unset, so an instance assigned elsewhere is kept.
            if (SettingsManager.AnalyticsService == null)
                SettingsManager.AnalyticsService = AnalyticsService;
            if (Utilities.AnalyticsService == null)
                Utilities.AnalyticsService = AnalyticsService;
            // The probes and printer listing run on the thread pool so they do not hold up the
            // first render. The flag is set as soon as the task starts, not when it finishes.
            Task.Run(() => ReportInitialAnalytics());
            _initialAnalytics = true;

        }

    }

    /// <summary>
    /// Sends the launch events, each group under its super event: the machine (RAM, CPU, time
    /// zone), the saved printers, and the settings the app started with.
    /// </summary>
    private void ReportInitialAnalytics()
    {
        using (AnalyticsService.StartSuperEvent(GoogleAnalyticsConstants.APP_LAUNCH_SE))
        {
            // Available memory in bytes divided by 1024³, with one optional decimal:
            // 17,179,869,184 bytes gives "16 GB", and 9,126,805,504 bytes gives "8.5 GB".
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.PC_RAM, $"{GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024):0.#} GB");
            // PROCESSOR_IDENTIFIER is set by Windows; other systems report the architecture.
            var cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? RuntimeInformation.ProcessArchitecture.ToString();
            // On a non-Windows machine this yields text such as "Arm64, 8 cores".
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.PC_CPU, $"{cpu}, {Environment.ProcessorCount} cores");
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.TIME_ZONE, TimeZoneInfo.Local.Id);
        }

        using (AnalyticsService.StartSuperEvent(GoogleAnalyticsConstants.PRINTERS_LAUNCH_SE))
        {
            var printers = PrinterService.AllPrinters;
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.PRINTERS_QTY, printers.Count.ToString());
            // Serials are joined with ", ". A printer whose Model is null contributes an empty
            // entry, so the count and the list stay aligned.
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.PRINTERS_SNS, string.Join(", ", printers.Select(p => p.Model?.Serial)));
        }

        var settings = SettingsManager.Current;
        using (AnalyticsService.StartSuperEvent(GoogleAnalyticsConstants.SETTINGS_ON_LAUNCH_SE))
        {
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.INITIAL_LANGUAGE, settings.Language);
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.INITIAL_UNITS, settings.UnitsOfMeasurement);
            // Boolean settings are sent as "ON" or "OFF".
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.INITIAL_SNAPPING, settings.Snapping ? "ON" : "OFF");
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.INITIAL_JPG_WARNING, settings.ShowJPEGWarning ? "ON" : "OFF");
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.INITIAL_XTENDED_WARNING, settings.ShowXtended140Warning ? "ON" : "OFF");
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.INITIAL_SHOW_SIZES, settings.ShowAllCardSizes ? "ON" : "OFF");
            AnalyticsService.TrackEvent(GoogleAnalyticsConstants.INITIAL_DEFAULT_FOLDER, settings.DefaultCardFolder);
        }
    }
    #endregion



    #region Public Methods

    /// <summary>
    /// Hiding also unsubscribes from scans. Showing first clears the toast stack, snapshots the
    /// printers, loads undismissed notifications newest first, then subscribes and opens the panel.
    /// The subscribe and unsubscribe calls pair up only as long as IsOffcanvasExpanded follows the
    /// panel's real state.
    /// </summary>
    public async Task OnToggleCanvas()
    {
        if (IsOffcanvasExpanded)
        {
            await _offcanvas.HideAsync();
            PrinterService.PrinterScanComplete -= SyncPrintersAndNotifications;
        }
        else
        {
            _toastStack.RemoveAllToasts();
            _printersList = PrinterService.AllPrinters;

            var notifications = await _notificationService.GetAllNotifications();
            _notificationList = new List<INotification>(
                notifications.Where(n => !n.IsDismissed).OrderByDescending(n => n.CreationDateTime)
            );

            // The subscription is made after the snapshot is loaded, so the first scan replaces a
            // complete list.
            PrinterService.PrinterScanComplete += SyncPrintersAndNotifications;
            await _offcanvas.ShowAsync();
        }
    }

    /// <summary>
    /// Toggles the visibility of the Settings offcanvas panel.
    /// </summary>
    public async Task OnToggleSettings()
    {
        if (IsSettingsExpanded)
        {
            await settingsCanvas.HideAsync();
        }
        else
        {
            await settingsCanvas.ShowAsync();
        }
    }


    /// <summary>
    /// Does nothing when the state is unchanged. Turning it on shows the overlay at once; turning
    /// it off starts a fade.
    /// </summary>
    public void UpdateDarkOverlayVisibility(bool isVisible)
    {
        if (isDarkOverlayVisible == isVisible)
            return;

        isDarkOverlayVisible = isVisible;

        // Only remove the overlay if it became false
        if (!isDarkOverlayVisible)
        {
            // The fade is started without being awaited, so this method re-renders and returns
            // while the 500 ms fade is still running.
            RemoveDarkOverLay();
        }
        else
        {
            bootstrapToggle = "d-show";
        }
        // Goes through InvokeAsync because callers may be on a thread other than the renderer's.
        InvokeAsync(StateHasChanged);
    }

    private async Task RemoveDarkOverLay()
    {
        fader = "toast-notification-shadow-fade-out";
        InvokeAsync(StateHasChanged);

        // The fade class stays on for 500 ms before the overlay is hidden.
        await Task.Delay(500);

        fader = "";
        // An overlay shown again during the fade stays.
        if (!isDarkOverlayVisible)
            bootstrapToggle = "d-none";
        await InvokeAsync(StateHasChanged);
    }


    /// <summary>
    /// Runs the flag assignment on the thread pool; OnToggleCanvas reads the flag.
    /// </summary>
    private async Task CanvasIsShown() => await Task.Run(() => IsOffcanvasExpanded = true);

    private async Task CanvasIsHidden() => await Task.Run(() => IsOffcanvasExpanded = false);


    /// <summary>
    /// Handles PrinterScanComplete while the notifications panel is open and ignores scans while a
    /// retry or cancel is in progress. The notification reload is started without being awaited, so
    /// the handler returns before the list is refreshed.
    /// </summary>
    private void SyncPrintersAndNotifications(List<ElmeVio.Printer.PrinterInfo> printerInfos)
    {
        if (_syncingPaused)
            return;

        _printersList = printerInfos;

        RefreshNotificationList();
    }

    /// <summary>
    /// Uses the same filter and order as OnToggleCanvas. It re-renders through InvokeAsync because
    /// it can run from the printer scan event.
    /// </summary>
    private async Task RefreshNotificationList()
    {
        var notifications = await _notificationService.GetAllNotifications();
        _notificationList = new List<INotification>(
            notifications.Where(n => !n.IsDismissed).OrderByDescending(n => n.CreationDateTime)
        );
        await InvokeAsync(StateHasChanged);
    }

    #region Offcanvas Methods

    /// <summary>
    /// True only when a printer with the notification's serial is in the snapshot, is in Error
    /// status, and reports that its error can be cancelled. If no printer matches, it returns
    /// false.
    /// </summary>
    private bool CanCancelError(INotification notification)
    {
        var printer = _printersList.FirstOrDefault(p => p.Model.Serial == notification.PrinterSerialNumber);
        return printer != null && printer.PrinterStatus == PrinterStatus.Error && printer.Printer.Error.CanCancel;
    }

    private bool CanRetryError(INotification notification)
    {
        var printer = _printersList.FirstOrDefault(p => p.Model.Serial == notification.PrinterSerialNumber);
        return printer != null && printer.PrinterStatus == PrinterStatus.Error && printer.Printer.Error.CanRetry;
    }

    /// <summary>
    /// For error notifications, the first printer matching either the serial or the device name
    /// supplies the name. Other notification types, or no match, give an empty string.
    /// </summary>
    private string GetAssociatedPrinterName(INotification notification)
    {
        if (notification is ErrorNotification errorNotification)
        {
            var printer = _printersList.FirstOrDefault(p => p.Model.Serial == errorNotification.PrinterSerialNumber || p.Model.DeviceName == errorNotification.DeviceName);
            return printer?.Model.Name ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Thresholds are in minutes. Over 2880 gives days, over 1440 one day, over 120 hours, over 59
    /// one hour, over 1 minutes, and anything else, including future times, one minute. For
    /// example, 130 minutes gives the hours text with "2", 90 minutes gives one hour ago, and 4000
    /// minutes gives "3" days.
    /// </summary>
    private string GetCreationDateTimeFriendlyText(INotification notification)
    {
        TimeSpan timeAgo = DateTime.Now - notification.CreationDateTime;

        string notificationTimeAgoText = string.Empty;
        if (timeAgo.TotalMinutes > 1440 * 2)
        {
            notificationTimeAgoText = string.Format(Localizations.TimeSpan_DaysAgo, timeAgo.TotalDays.ToString("F0"));
        }
        else if (timeAgo.TotalMinutes > 1440)
        {
            notificationTimeAgoText = Localizations.TimeSpan_OneDayAgo;
        }
        else if (timeAgo.TotalMinutes > 120)
        {
            notificationTimeAgoText = string.Format(Localizations.TimeSpan_HoursAgo, timeAgo.TotalHours.ToString("F0"));
        }
        else if (timeAgo.TotalMinutes > 59)
        {
            notificationTimeAgoText = Localizations.TimeSpan_OneHourAgo;
        }
        else if (timeAgo.TotalMinutes > 1)
        {
            notificationTimeAgoText = string.Format(Localizations.TimeSpan_MinutesAgo, timeAgo.TotalMinutes.ToString("F0"));
        }
        else
        {
            notificationTimeAgoText = Localizations.TimeSpan_OneMinuteAgo;
        }

        return notificationTimeAgoText;
    }

    /// <summary>
    /// Marks the notification dismissed and saves it, so it stays stored but is filtered out of
    /// every later load.
    /// </summary>
    public async Task DismissIndividuaErrorNotification(INotification notification)
    {
        _notificationList.Remove(notification);
        notification.IsDismissed = true;
        await _notificationService.UpdateExistingNotification(notification);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Deletes the stored notification through the call that matches its type. A type matched by no
    /// case is only removed from the in-memory list.
    /// </summary>
    public async Task DeleteIndividualNotification(INotification notification)
    {
        switch (notification)
        {
            case UpdateNotification update:
                await _notificationService.DeleteNotification<UpdateNotification>(notification);
                break;
            case PromptNotification prompt:
                await _notificationService.DeleteNotification<PromptNotification>(notification);
                break;
            case ErrorNotification error:
                await _notificationService.DeleteNotification<ErrorNotification>(notification);

                if (notification is ErrorNotification errorNotification)
                {
                    TimeSpan activeTime = DateTime.Now - errorNotification.CreationDateTime;

                    // The duration is formatted as days:hh:mm:ss, so 1 day, 2 h, 3 min and 4 s
                    // gives "1:02:03:04". "OTHER" marks a resolution by deletion, as opposed to
                    // "RETRY" in RetryError.
                    string timeString = activeTime.ToString(@"d\:hh\:mm\:ss");

                    string customData = $"SN {errorNotification.PrinterSerialNumber} EC {errorNotification.Major}:{errorNotification.Minor} DUR {timeString} OTHER";
                    AnalyticsService.TrackEvent("Printer_Error_Resolved", customData);
                }
                break;
        }

        _notificationList.Remove(notification);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Update and prompt notifications are deleted; every other kind is marked dismissed and kept
    /// in storage. Afterwards the whole in-memory list is cleared.
    /// </summary>
    public async Task DeleteAllNotifications()
    {
        foreach (var notification in _notificationList)
        {
            if (notification is UpdateNotification)
            {
                await _notificationService.DeleteNotification<UpdateNotification>(notification);
            }
            else if (notification is PromptNotification)
            {
                await _notificationService.DeleteNotification<PromptNotification>(notification);
            }
            else
            {
                notification.IsDismissed = true;
                await _notificationService.UpdateExistingNotification(notification);
            }
        }

        AnalyticsService.TrackEvent("Dismiss_All");
        _notificationList.Clear();
    }

    /// <summary>
    /// Acts only when the printer is listed and in Error status. The notification is hidden first,
    /// then the printer error is cleared with the retry option and the stored notification is
    /// deleted.
    /// </summary>
    private async void RetryError(INotification notification)
    {
        var printer = PrinterService.AllPrinters.FirstOrDefault(p => p.Model.Serial == notification.PrinterSerialNumber);
        if (printer != null && printer.PrinterStatus == PrinterStatus.Error)
        {
            _syncingPaused = true;

            // Remove notification visually and delete without issuing
            // disconnected notification
            _notificationList.Remove(notification);
            StateHasChanged();

            // The printer error is cleared before the stored notification is deleted. A printer
            // that is gone skips the rest, and syncing resumes either way, so the next scan lists
            // the notification again.
            try
            {
                // The option string is what separates retry from cancel; CancelError passes the
                // cancel variant.
                await printer.Printer.ClearError("retry-current-print-job");
                await _notificationService.DeleteNotification<ErrorNotification>(notification);
            }
            catch (MagSharp.PrinterConnectionException)
            {
                // On a lost connection, the finally block still resumes syncing and the resolution
                // event is skipped.
                return;
            }
            finally
            {
                _syncingPaused = false;
            }

            // Reached only after both the clear and the delete succeeded, so only completed
            // retries are reported.
            if (notification is ErrorNotification errorNotification)
            {
                TimeSpan activeTime = DateTime.Now - errorNotification.CreationDateTime;

                string timeString = activeTime.ToString(@"d\:hh\:mm\:ss");

                string customData = $"SN {errorNotification.PrinterSerialNumber} EC {errorNotification.Major}:{errorNotification.Minor} DUR {timeString} RETRY";
                AnalyticsService.TrackEvent("Printer_Error_Resolved", customData);
            }
        }
    }

    /// <summary>
    /// Same sequence as RetryError with the cancel option. A connection failure is swallowed here,
    /// and no resolution event is sent.
    /// </summary>
    private async void CancelError(INotification notification)
    {
        var printer = PrinterService.AllPrinters.FirstOrDefault(p => p.Model.Serial == notification.PrinterSerialNumber);
        if (printer != null && printer.PrinterStatus == PrinterStatus.Error)
        {
            _syncingPaused = true;

            // Remove notification visually and delete without issuing
            // disconnected notification
            _notificationList.Remove(notification);
            StateHasChanged();

            try
            {
                await printer.Printer.ClearError("cancel-current-print-job");
                await _notificationService.DeleteNotification<ErrorNotification>(notification);
            }
            catch (MagSharp.PrinterConnectionException)
            {
            }
            finally
            {
                _syncingPaused = false;
            }
        }
    }

    /// <summary>
    /// Action and Alternative are '|'-separated strings whose first non-empty segment is the link
    /// text. For example, "Install|Some.Type|Run" yields "Install". Non-update notifications, or a
    /// blank string, give empty text.
    /// </summary>
    private string GetNotificationLinkText(INotification notification, bool isAlternative = false)
    {
        if (notification is UpdateNotification updateNotification)
        {
            if (!isAlternative && !string.IsNullOrWhiteSpace(updateNotification.Action))
            {
                return updateNotification.Action.Split('|', StringSplitOptions.RemoveEmptyEntries)[0];
            }
            else if (isAlternative && !string.IsNullOrWhiteSpace(updateNotification.Alternative))
            {
                return updateNotification.Alternative.Split('|', StringSplitOptions.RemoveEmptyEntries)[0];
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Segments are read as [0] text, [1] type name and [2] method name. The resolver returns the
    /// app assembly only when a qualified name matches it. An unqualified name is looked up the
    /// default way and then discarded unless the type lives in the app assembly. The method must be
    /// static and non-public. Afterwards, even with fewer than three segments or nothing found, the
    /// notification is deleted and the list reloaded. Any exception is logged and leaves the
    /// notification in place.
    /// </summary>
    private async Task ExecuteNotificationAction(INotification notification, bool isAlternative = false)
    {
        if (notification is UpdateNotification updateNotification)
        {
            try
            {
                string[] actionParts = new string[0];
                if (!isAlternative && !string.IsNullOrWhiteSpace(updateNotification.Action))
                    actionParts = updateNotification.Action.Split('|', StringSplitOptions.RemoveEmptyEntries);
                else if (isAlternative && !string.IsNullOrWhiteSpace(updateNotification.Alternative))
                    actionParts = updateNotification.Alternative.Split('|', StringSplitOptions.RemoveEmptyEntries);

                if (actionParts.Length >= 3)
                {
                    string typeName = actionParts[1];
                    string methodName = actionParts[2];

                    if (!string.IsNullOrWhiteSpace(typeName) && !string.IsNullOrWhiteSpace(methodName))
                    {
                        var appAssembly = typeof(MainLayout).Assembly;
                        var type = Type.GetType(
                            typeName,
                            assemblyName => System.Reflection.AssemblyName.ReferenceMatchesDefinition(assemblyName, appAssembly.GetName()) ? appAssembly : null,
                            null,
                            false);
                        if (type != null && type.Assembly != appAssembly)
                            type = null;
                        var method = type?.GetMethod(methodName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                        if (method != null && type != null)
                        {
                            // Invoked with no arguments, so a method that takes parameters throws,
                            // and the exception is logged below.
                            method.Invoke(null, null);
                        }
                    }
                }

                await DeleteIndividualNotification(notification);
                await RefreshNotificationList();
            }
            catch (Exception ex)
            {
                log.Error("Failed to execute action from notification", ex);
            }
        }
    }


    /// <summary>
    /// Marks the panel open and lets the settings menu run its Opened step before the navigation
    /// event is tracked.
    /// </summary>
    private void OnSettingsOpened()
    {
        IsSettingsExpanded = true;
        settingsMenu.Opened();

        AnalyticsService.TrackEvent("Navigated_to_Settings");
    }

    /// <summary>
    /// Re-renders so the layout reflects the closed panel.
    /// </summary>
    private void OnSettingsClosed()
    {
        IsSettingsExpanded = false;
        StateHasChanged();
    }

    /// <summary>
    /// Windows only. It runs "netsh wlan show interfaces" without a window and reads all output
    /// before waiting for exit. It returns the trimmed text after the first colon on the first line
    /// starting with "SSID", so "SSID : HomeNet" gives "HomeNet". Any failure, another platform, or
    /// no such line gives an empty string.
    /// </summary>
    private static string GetCurrentSsid()
    {
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return string.Empty;

            var psi = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = "wlan show interfaces",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = new Process { StartInfo = psi };
            proc.Start();
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();

            foreach (var line in output.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("SSID", StringComparison.OrdinalIgnoreCase)
                    && !trimmed.StartsWith("SSID BSSID", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = trimmed.Split(':', StringSplitOptions.None);
                    if (parts.Length > 1)
                        return parts[1].Trim();
                }
            }
        }
        catch
        {
            // suppress errors
        }

        return string.Empty;
    }

    #endregion


    #endregion

}
