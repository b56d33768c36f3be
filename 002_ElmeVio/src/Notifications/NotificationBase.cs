/*
 * Holds the fields every notification shares and requires each subclass to supply Clone and
 * CopyTo, so the repository can copy notifications without knowing their concrete type.
 */
namespace ElmeVio.Notifications;

public abstract class NotificationBase : INotification
{
    public Guid Id { get; set; }
    public DateTime CreationDateTime { get; set; }
    public DateTime DeletionDateTime { get; set; }
    public string NotificationTitle { get; set; } = null!;
    public string NotificationMessage { get; set; } = null!;
    public string? PrinterSerialNumber { get; set; }
    public string? AccountEmail { get; set; }
    public bool IsTiedToAccount { get; set; }
    public bool IsDismissed { get; set; }
    
    public abstract INotification Clone();
    public abstract void CopyTo(INotification target);
}
