namespace ElmeVio.Notifications;

/// <summary>
/// A notification as the app reads it; NotificationBase holds the stored fields and each subclass
/// copies its own in Clone and CopyTo.
/// </summary>
public interface INotification
{
    Guid Id { get; set; }
    DateTime CreationDateTime { get; set; }
    string NotificationTitle { get; set; }
    string NotificationMessage { get; set; }
    string? PrinterSerialNumber { get; set; }
    bool IsDismissed { get; set; }

    INotification Clone();
    void CopyTo(INotification target);
}
