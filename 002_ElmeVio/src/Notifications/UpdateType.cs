namespace ElmeVio.Notifications;

/// <summary>
/// What an UpdateNotification is about; stored as its number in the UpdateType column.
/// </summary>
public enum UpdateType
{
    Firmware,
    Software,
    Knowledge
}
