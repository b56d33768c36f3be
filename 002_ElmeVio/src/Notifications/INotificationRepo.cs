/*
 * Declares asynchronous storage of notifications: adding or deleting one with its concrete
 * NotificationBase subclass as a type argument, updating one, clearing all, and listing all or
 * only those tied to an account email or a printer serial number.
 */
namespace ElmeVio.Notifications;

/// <summary>
/// Storage of notifications of base type T.
/// </summary>
public interface INotificationRepo<T> where T : INotification
{
    Task<bool> AddNotificationAsync<TNotification>(INotification notification) where TNotification : NotificationBase;
    Task ClearAllNotificationsAsync();
    Task<bool> DeleteNotificationAsync<TNotification>(INotification notification) where TNotification : NotificationBase;
    Task<IEnumerable<INotification>> EnumerateAllNotificationsAsync();
    Task<IEnumerable<INotification>> GetAllAccountRelatedNotifications(string accountEmail);
    Task<IEnumerable<INotification>> GetAllPrinterRelatedNotifications(string printerSerialNumber);
    Task<bool> UpdateExistingNotificationAsync(INotification notification);
}
