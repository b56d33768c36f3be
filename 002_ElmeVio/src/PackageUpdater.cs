using BlazorBootstrap;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Components.HubToasts;
using ElmeVio.Notifications;
using ElmeVio.Resources;
using log4net;
using Microsoft.Maui.ApplicationModel;
using System.Diagnostics;

namespace ElmeVio;

/// <summary>
/// The app's self-update. Checks the latest published version against the running one, first two
/// minutes after Start and then every 24 hours, as FirmwareUpdateNotifier does for printers. A
/// newer version is downloaded, stored as a Software update notification and shown as a toast; the
/// downloaded installer runs when the app closes for the update.
/// </summary>
public class PackageUpdater
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(PackageUpdater));

    /// <summary>
    /// The installer downloaded by the last check that found a newer version, or the one "Update now"
    /// found in the Updates folder; empty until then.
    /// </summary>
    private static string _updateFilePath = string.Empty;

    private readonly AzureStorageService _azureStorageService = new();
    private INotificationService<NotificationBase>? _notificationService;
    private AnalyticsService? _analyticsService;

    // Kept in a field so that the timer is not garbage-collected.
    private Timer? _dailyTimer;

    public static event Func<HubToastMessage, Task>? UpdateDetected;

    /// <summary>
    /// Raised when the update needs the app shut down at once rather than when the window closes.
    /// </summary>
    public static event Func<Task<ConfirmationResult>>? AppShutdownRequested;

    public void Start(INotificationService<NotificationBase> notificationService, AnalyticsService analyticsService)
    {
        _notificationService = notificationService;
        _analyticsService = analyticsService;

        _dailyTimer = new Timer(async _ =>
        {
            await CheckForUpdate();
        }, null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(24));
    }

    internal async Task CheckForUpdate()
    {
        try
        {
            var latest = await _azureStorageService.GetLatestHubMetadata();
            // A failed lookup returns an entity without a version.
            if (string.IsNullOrWhiteSpace(latest?.Version)) return;

            // The running version in the three-part form the app reports everywhere.
            var currentVersion = new Version(AppInfo.Current.Version.ToString(3));
            var latestVersion = new Version(latest.Version);
            if (latestVersion <= currentVersion) return;

            var downloadDirectory = Data.Constants.GetLocalApplicationDataDirectory("Updates");
            Directory.CreateDirectory(downloadDirectory);
            var filePath = await _azureStorageService.GetHubUpdateFile(latest, downloadDirectory);
            // An empty path means the download failed or did not match its hash; the next check tries again.
            if (string.IsNullOrEmpty(filePath)) return;
            _updateFilePath = filePath;

            var updateNotification = new UpdateNotification()
            {
                NotificationTitle = Localizations.UpdateAvailable,
                NotificationMessage = Localizations.HubUpdateMessage,
                NewVersion = latestVersion.ToString(),
                OldVersion = currentVersion.ToString(),
                ComponentName = "ElmeVio",
                UpdateType = UpdateType.Software,
                Action = $"{Localizations.UpdateNow}|{typeof(PackageUpdater).AssemblyQualifiedName}|{nameof(TriggerWindowClose)}",
                Id = Guid.NewGuid(),
                CreationDateTime = DateTime.Now,
                IsTiedToAccount = false,
                IsDismissed = false,
            };
            await _notificationService!.NewNotificationToAdd(updateNotification);

            if (UpdateDetected != null)
            {
                await UpdateDetected.Invoke(new HubToastMessage
                {
                    Title = updateNotification.NotificationTitle,
                    Type = ToastType.Warning,
                    Message = updateNotification.NotificationMessage,
                    AutoHide = false,
                    IconName = IconName.ExclamationTriangleFill
                });
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Error checking for an ElmeVio update.", ex);
            _analyticsService?.TrackExceptionWithInfo("Error checking for an ElmeVio update.", ex);
        }
    }

    /// <summary>
    /// Queues the downloaded update for the window's close and closes the main window; without one the
    /// app stays open. Internal static, as the notification's action is looked up among the non-public
    /// static methods.
    /// </summary>
    internal static void TriggerWindowClose()
    {
        // A notification kept from an earlier run: its installer is the one the Updates folder kept.
        if (string.IsNullOrEmpty(_updateFilePath))
            _updateFilePath = DownloadedUpdate();
        if (string.IsNullOrEmpty(_updateFilePath))
        {
            _logger.Error("No downloaded ElmeVio update to run.");
            return;
        }

        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        if (window == null)
        {
            // No window means no close to run the queued update, so the shutdown is asked for now.
            AppShutdownRequested?.Invoke();
            return;
        }

        MauiProgram.SetUpHUBUpdateOnClose();
        Microsoft.Maui.Controls.Application.Current!.CloseWindow(window);
    }

    /// <summary>
    /// The installer in the Updates folder ("VERSION_file", as the check downloads it) of the newest
    /// version above the running one; empty when there is none.
    /// </summary>
    private static string DownloadedUpdate()
    {
        var downloadDirectory = Data.Constants.GetLocalApplicationDataDirectory("Updates");
        if (!Directory.Exists(downloadDirectory)) return string.Empty;
        var currentVersion = new Version(AppInfo.Current.Version.ToString(3));
        return Directory.GetFiles(downloadDirectory)
            .Select(path => (path, version: Version.TryParse(Path.GetFileName(path).Split('_')[0], out var version) ? version : null))
            .Where(file => file.version > currentVersion)
            .MaxBy(file => file.version).path ?? string.Empty;
    }

    /// <summary>
    /// Starts the downloaded installer.
    /// </summary>
    internal static void RunUpdate()
    {
        if (string.IsNullOrEmpty(_updateFilePath))
        {
            _logger.Error("No downloaded ElmeVio update to run.");
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = _updateFilePath,
            UseShellExecute = true
        });
    }
}
