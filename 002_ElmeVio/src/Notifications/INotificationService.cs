namespace ElmeVio.Notifications;

/// <summary>
/// The notifications the app shows, of base type T.
/// </summary>
public interface INotificationService<T> where T : INotification
{
    Task DeleteNotification<TNotification>(INotification notification) where TNotification : NotificationBase;
    Task<IEnumerable<INotification>> GetAllNotifications();
    Task NewNotificationToAdd(INotification notification);
    Task UpdateExistingNotification(INotification notification);
}
