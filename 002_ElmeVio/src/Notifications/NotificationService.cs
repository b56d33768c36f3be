namespace ElmeVio.Notifications
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using ElmeVio.APIServices;

    /// <summary>
    /// Provides functionality for managing notifications, including adding, updating, deleting, and retrieving
    /// notifications.
    /// </summary>
    /// <remarks>The <see cref="NotificationService"/> acts as a high-level interface for interacting with a
    /// notification repository and an analytics service. It supports operations such as adding new notifications,
    /// updating existing ones, clearing all notifications, and retrieving notifications by type, account email, or
    /// printer serial number. Error notifications are additionally tracked via the analytics service to provide
    /// insights into system issues.</remarks>
    public class NotificationService : INotificationService<NotificationBase>
    {
        /// <summary>
        /// Every read and write goes through this repository; the service keeps no notification
        /// list of its own.
        /// </summary>
        private readonly INotificationRepo<NotificationBase> _notificationRepo;
        private readonly AnalyticsService _analyticsService;
        /// <summary>
        /// Set to the last error or update notification that was actually stored. A duplicate that
        /// was skipped leaves it unchanged.
        /// </summary>
        private INotification? _previousNotification = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationService"/> class with the specified notification repository and analytics service.
        /// </summary>
        /// <remarks>The <see cref="NotificationService"/> depends on the provided <paramref name="notificationRepo"/> for
        /// storing and retrieving notifications, and on the <paramref name="analyticsService"/> for tracking  analytics
        /// related to notification operations. Ensure both dependencies are properly instantiated.</remarks>
        /// <param name="notificationRepo">The repository used to manage and persist notifications. Cannot be <see langword="null"/>.</param>
        /// <param name="analyticsService">The service used to track analytics and gather insights related to notifications. Cannot be <see
        /// langword="null"/>.</param>
        public NotificationService(INotificationRepo<NotificationBase> notificationRepo, AnalyticsService analyticsService)
        {
            _notificationRepo = notificationRepo;
            _analyticsService = analyticsService;
        }
        /// <summary>
        /// Deletes all notifications asynchronously from the underlying repository.
        /// </summary>
        /// <remarks>This method clears all notifications stored in the system. Ensure that this operation
        /// is intentional, as it will remove all notification records without confirmation.</remarks>
        public async Task ClearAllNotifications()
        {
            await _notificationRepo.ClearAllNotificationsAsync();
        }

        /// <summary>
        /// Updates an existing notification in the underlying repository.
        /// </summary>
        /// <remarks>This method delegates the update operation to the notification repository, ensuring
        /// that the notification is updated based on its unique identifier. Ensure that the  <paramref
        /// name="notification"/> parameter contains accurate and valid data to avoid issues during the update
        /// process.</remarks>
        /// <param name="notification">The notification object containing updated values. Must not be null and should correspond to an existing
        /// notification in the repository.</param>
        public async Task UpdateExistingNotification(INotification notification)
        {
            await _notificationRepo.UpdateExistingNotificationAsync(notification);
        }

        /// <summary>
        /// Deletes a specified notification asynchronously.
        /// </summary>
        /// <typeparam name="T">The type of notification to delete, which must inherit from <see cref="NotificationBase"/>.</typeparam>
        /// <param name="notification">The notification instance to be deleted. Cannot be null.</param>
        public async Task DeleteNotification<T>(INotification notification) where T : NotificationBase
        {
            await _notificationRepo.DeleteNotificationAsync<T>(notification);
        }

        /// <summary>
        /// Retrieves all notifications from the underlying notification repository.
        /// </summary>
        /// <remarks>This method asynchronously retrieves all notifications. If no notifications are
        /// available, the returned collection will be empty.</remarks>
        /// <returns>A task that represents the asynchronous operation. The task result contains a collection of  <see
        /// cref="INotification"/> objects representing all notifications. The collection may be  empty if no
        /// notifications exist.</returns>
        public async Task<IEnumerable<INotification>> GetAllNotifications()
        {
            var notifications = await _notificationRepo.EnumerateAllNotificationsAsync();
            // Returns an empty sequence instead of passing through whatever the repository gave
            // back when it has no rows.
            return notifications.Any()
                ? notifications.AsEnumerable()
                : Enumerable.Empty<INotification>();
        }

        /// <summary>
        /// Asynchronously retrieves all notifications of a specified type.
        /// </summary>
        /// <remarks>This method filters all notifications to return only those of the specified type. If
        /// no notifications of the specified type exist, an empty collection is returned.</remarks>
        /// <typeparam name="T">The type of notification to retrieve. Must inherit from <see cref="NotificationBase"/>.</typeparam>
        /// <returns>A task that represents the asynchronous operation. The task result contains an <see
        /// cref="IEnumerable{T}"/> of notifications that match the specified type. If no notifications are found, the
        /// collection will be empty.</returns>
        public async Task<IEnumerable<INotification>> GetAllNotificationsOfType<T>() where T : NotificationBase
        {
            var notifications = await GetAllNotifications();
            // Returns early on an empty store, so OfType is only run when there is something to
            // filter.
            if (!notifications.Any())
            {
                return Enumerable.Empty<INotification>();
            }
            // OfType matches subclasses as well, so asking for NotificationBase returns every
            // stored notification.
            return notifications.OfType<T>();
        }


        /// <summary>
        /// Retrieves all notifications associated with the specified account email.
        /// </summary>
        /// <remarks>This method ensures that the returned collection is never null. If no notifications
        /// are found for the specified account email, the collection will be empty.</remarks>
        /// <param name="accountEmail">The email address of the account for which to retrieve notifications. Cannot be <see langword="null"/> or
        /// empty.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a collection of  <see
        /// cref="INotification"/> objects representing the notifications for the specified account.  If no
        /// notifications exist for the account, the collection will be empty.</returns>
        public async Task<IEnumerable<INotification>> GetAllNotificationsForAccount(string accountEmail)
        {
            // ConfigureAwait(false) means the rest of this method can run off the UI thread.
            // Callers must switch back before they touch UI state.
            var notifications = await _notificationRepo.GetAllAccountRelatedNotifications(accountEmail).ConfigureAwait(false);
            return notifications.Any() ? notifications.AsEnumerable() : Enumerable.Empty<INotification>();
        }

        /// <summary>
        /// Retrieves all notifications associated with the specified printer.
        /// </summary>
        /// <remarks>This method ensures that the returned collection is never null. If no notifications
        /// are found for the specified printer, an empty collection is returned.</remarks>
        /// <param name="printerSerialNumber">The serial number of the printer for which to retrieve notifications. This value must not be null or empty.</param>
        /// <returns>An <see cref="IEnumerable{T}"/> of <see cref="INotification"/> objects representing the notifications
        /// related to the specified printer. If no notifications are found, the method returns an empty collection.</returns>
        public async Task<IEnumerable<INotification>> GetAllNotificationsForPrinter(string printerSerialNumber)
        {
            var notifications = await _notificationRepo.GetAllPrinterRelatedNotifications(printerSerialNumber).ConfigureAwait(false);
            return notifications.Any() ? notifications.AsEnumerable() : Enumerable.Empty<INotification>();
        }

        /// <summary>
        /// Adds a new notification to the system.
        /// </summary>
        /// <remarks>This method stores the provided notification in the notification repository. It can
        /// be used to record various types of notifications, such as alerts, updates, or reminders.</remarks>
        /// <param name="notification">The notification to be added. This parameter cannot be null and must represent a valid notification
        /// instance.</param>
        public async Task NewNotificationToAdd(INotification notification)
        {
            // The store is read before anything is added, so the duplicate check sees the store as
            // it is right now.
            var notifications = await GetAllNotifications();
            // Only error and update notifications are stored here. Any other type, prompts
            // included, falls through both branches and is dropped without an error.
            if (notification is ErrorNotification errorNotification)
            {
                // Duplicate rule for errors: there is at most one stored error per printer serial
                // number, whatever its codes are. A second fault on the same printer is not
                // recorded until the first one is removed.
                var alreadyExists = notifications.Any(x => x is ErrorNotification && x.PrinterSerialNumber == errorNotification.PrinterSerialNumber);
                if (alreadyExists) return;
                _previousNotification = errorNotification;
                // The row is written before the analytics event, so a failed write throws before
                // anything is tracked. Skipped duplicates are never tracked either.
                await _notificationRepo.AddNotificationAsync<ErrorNotification>(errorNotification).ConfigureAwait(false);
                // The event text carries the serial and the error codes. For example, serial 123
                // with Major 4 and Minor 2 gives "SN 123 EC 4:2".
                _analyticsService.TrackEvent("Printer_Error", $"SN {errorNotification.PrinterSerialNumber} EC {errorNotification.Major}:{errorNotification.Minor}");
            }
            else if (notification is UpdateNotification update)
            {
                // Duplicate rule for updates: there is at most one stored update per UpdateType.
                // The version and component fields are not compared.
                var alreadyExists = notifications.Any(n => n is UpdateNotification && (n as UpdateNotification)!.UpdateType == update.UpdateType);
                if (alreadyExists) return;
                _previousNotification = notification;
                await _notificationRepo.AddNotificationAsync<UpdateNotification>(notification).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Updates the specified notifications in the repository asynchronously.
        /// </summary>
        /// <param name="notificationsToUpdate">A collection of notifications to be updated. Each notification in the collection will be processed
        /// individually.</param>
        public async Task UpdateNotifications(IEnumerable<INotification> notificationsToUpdate)
        {
            // Updates are made one at a time in order. If one fails, the ones before it stay saved
            // and the rest are not tried.
            foreach (var notification in notificationsToUpdate)
            {
                await _notificationRepo.UpdateExistingNotificationAsync(notification).ConfigureAwait(false);
            }
        }
    }
}
