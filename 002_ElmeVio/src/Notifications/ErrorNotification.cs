/*
 * Holds an error notification's major and minor codes and device name on top of the shared
 * notification fields. Clone builds a new ErrorNotification holding every base and error value, Id
 * included. CopyTo writes the same values onto an existing ErrorNotification but leaves the
 * target's Id alone. NotificationRepo clones before inserting and calls CopyTo onto the stored row
 * when updating.
 */
namespace ElmeVio.Notifications;

public class ErrorNotification : NotificationBase
{
    public int Major { get; set; }
    public int Minor { get; set; }
    /// <summary>
    /// The null! default only silences the nullable warning; the value stays null until a caller
    /// assigns it.
    /// </summary>
    public string DeviceName { get; set; } = null!;
    
    public override INotification Clone()
    {
        return new ErrorNotification
        {
            Id = this.Id,
            CreationDateTime = this.CreationDateTime,
            DeletionDateTime = this.DeletionDateTime,
            NotificationTitle = this.NotificationTitle,
            NotificationMessage = this.NotificationMessage,
            PrinterSerialNumber = this.PrinterSerialNumber,
            AccountEmail = this.AccountEmail,
            IsTiedToAccount = this.IsTiedToAccount,
            IsDismissed = this.IsDismissed,
            Major = this.Major,
            Minor = this.Minor,
            DeviceName = this.DeviceName
        };
    }

    /// <summary>
    /// Id is not copied, so the target keeps its own key; any other notification type is refused
    /// with InvalidCastException rather than partly copied.
    /// </summary>
    public override void CopyTo(INotification target)
    {
        if (target is ErrorNotification errorNotification)
        {
            errorNotification.CreationDateTime = this.CreationDateTime;
            errorNotification.DeletionDateTime = this.DeletionDateTime;
            errorNotification.NotificationTitle = this.NotificationTitle;
            errorNotification.NotificationMessage = this.NotificationMessage;
            errorNotification.PrinterSerialNumber = this.PrinterSerialNumber;
            errorNotification.AccountEmail = this.AccountEmail;
            errorNotification.IsTiedToAccount = this.IsTiedToAccount;
            errorNotification.IsDismissed = this.IsDismissed;
            errorNotification.Major = this.Major;
            errorNotification.Minor = this.Minor;
            errorNotification.DeviceName = this.DeviceName;
        }
        else
        {
            throw new InvalidCastException("Target is not an ErrorNotification");
        }
    }
}
