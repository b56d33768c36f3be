/*
 * Checks that notifications written through a NotificationService are stored in the SQLite file
 * and read back intact by a second, newly built service, so the results cannot come from objects
 * the first service still holds. Each test gets its own TestDatabase from the field initializer,
 * and Dispose releases it, so every test starts from an empty store. The tests cover adding both
 * kinds of notification, dismissing, deleting, and keeping only one error per printer serial.
 */
using ElmeVio.APIServices;
using ElmeVio.Data;
using ElmeVio.Notifications;
using ElmeVio.Tests.Services;

namespace ElmeVio.Tests.Notifications;

/// <summary>
/// Notifications stored and read back through NotificationService and NotificationRepo, on an SQLite file
/// migrated as MauiProgram.SetupDatabase does it (RepositoryBase.DefaultDbPath, then Database.Migrate()).
/// The analytics event of an error goes to the web API stand-in.
/// </summary>
[Collection("WebApis")]
public sealed class NotificationsTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the database exists before _service
    /// and its repository are created.
    /// </summary>
    private readonly TestDatabase _database = new("notifications");
    private readonly NotificationService _service;

    public NotificationsTests()
    {
        _service = NewService();
    }

    public void Dispose() => _database.Dispose();

    /// <summary>The services as MauiProgram registers them; a new pair reads only what is in the file.</summary>
    private static NotificationService NewService() => new(new NotificationRepo(), new AnalyticsService());

    /// <summary>
    /// Gives each call a new Id and current timestamps. Serial and major vary so tests can tell
    /// entries apart; Minor and DeviceName stay fixed, and the first test checks them after the
    /// round trip.
    /// </summary>
    private static ErrorNotification Error(string serial, int major) => new()
    {
        Id = Guid.NewGuid(),
        CreationDateTime = DateTime.Now,
        DeletionDateTime = DateTime.Now.AddDays(30),
        NotificationTitle = $"Error {major}:2",
        NotificationMessage = "Ribbon out",
        PrinterSerialNumber = serial,
        DeviceName = "ElmeVio 300",
        Major = major,
        Minor = 2,
    };

    [Fact]
    public async Task ErrorAndFirmwareUpdateAreStoredAndReadBack()
    {
        await _service.NewNotificationToAdd(Error("EMU000001", 4));
        // As FirmwareUpdateNotifier.AddUpdateNotification builds it: no printer serial, no account.
        await _service.NewNotificationToAdd(new UpdateNotification
        {
            Id = Guid.NewGuid(),
            CreationDateTime = DateTime.Now.AddMinutes(1),
            NotificationTitle = "Firmware update available",
            NotificationMessage = "1.10.2",
            NewVersion = "1.10.2",
            OldVersion = "1.9.5",
            ComponentName = "Firmware_EMU000001",
            UpdateType = UpdateType.Firmware,
        });

        // A fresh service, so the assertions see only what reached the file.
        var stored = (await NewService().GetAllNotifications()).ToList();

        Assert.Equal(2, stored.Count);
        // The update was created one minute after the error and is expected at index 0, so the
        // list must come back with the later CreationDateTime first. The concrete subtype must
        // also survive storage.
        var update = Assert.IsType<UpdateNotification>(stored[0]);
        Assert.Equal(UpdateType.Firmware, update.UpdateType);
        Assert.Equal("1.9.5", update.OldVersion);
        var error = Assert.IsType<ErrorNotification>(stored[1]);
        Assert.Equal(("EMU000001", 4, 2, "ElmeVio 300"), (error.PrinterSerialNumber, error.Major, error.Minor, error.DeviceName));
        Assert.False(error.IsDismissed);
    }

    [Fact]
    public async Task DismissedNotificationStaysDismissed()
    {
        await _service.NewNotificationToAdd(Error("EMU000001", 4));
        var notification = (await _service.GetAllNotifications()).Single();

        // As MainLayout.DismissIndividuaErrorNotification does it.
        notification.IsDismissed = true;
        await _service.UpdateExistingNotification(notification);

        Assert.True((await NewService().GetAllNotifications()).Single().IsDismissed);
    }

    [Fact]
    public async Task DeletedNotificationIsGone()
    {
        await _service.NewNotificationToAdd(Error("EMU000001", 4));
        await _service.NewNotificationToAdd(Error("EMU000002", 4));
        var first = (await _service.GetAllNotifications()).Single(n => n.PrinterSerialNumber == "EMU000001");

        await _service.DeleteNotification<ErrorNotification>(first);

        Assert.Equal("EMU000002", (await NewService().GetAllNotifications()).Single().PrinterSerialNumber);
    }

    [Fact]
    public async Task OnlyOneErrorIsKeptPerPrinterSerial()
    {
        await _service.NewNotificationToAdd(Error("EMU000001", 4));
        // Same serial with a different major: the store is expected to keep the first error, so
        // EMU000001 still has Major 4.
        await _service.NewNotificationToAdd(Error("EMU000001", 7));
        await _service.NewNotificationToAdd(Error("EMU000002", 7));

        // Cast works only because all three adds were errors; any other kind of notification here
        // would throw InvalidCastException.
        var errors = (await NewService().GetAllNotifications()).Cast<ErrorNotification>().ToList();

        Assert.Equal(2, errors.Count);
        Assert.Equal(4, errors.Single(e => e.PrinterSerialNumber == "EMU000001").Major);
        Assert.Equal(7, errors.Single(e => e.PrinterSerialNumber == "EMU000002").Major);
    }
}
