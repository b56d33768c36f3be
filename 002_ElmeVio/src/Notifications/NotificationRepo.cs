/*
 * Stores and reads notifications through an EF Core context that each method opens on DbPath and
 * disposes before returning. Adding inserts a clone of the caller's object, updating loads the
 * stored row by Id and overwrites it through CopyTo, and deleting matches by Id within type T.
 * Add, clear and delete log any exception and report failure instead of throwing; update catches
 * only failures in the copy and save; the three list reads let exceptions reach the caller.
 */
using ElmeVio.Data;
using ElmeVio.Logging;
using Microsoft.EntityFrameworkCore;

namespace ElmeVio.Notifications;

public class NotificationRepo : RepositoryBase, INotificationRepo<NotificationBase>
{
    /// <summary>
    /// A context is built and disposed at once; the repository keeps no open context, and each
    /// method below opens its own.
    /// </summary>
    public NotificationRepo()
    {
        using var _ = new RalroViaDataContext(DbPath);
    }
    
    public async Task<bool> AddNotificationAsync<T>(INotification notification) where T : NotificationBase
    {
        var isNotificationAdded = false;
        try
        {
            // Clone first, then the type check. For example, with T as ErrorNotification and a
            // clone of some other subtype, the method logs and returns false without touching the
            // database.
            if (notification.Clone() is not T toAdd)
            {
                this.GetLogger<NotificationRepo>().Error("Error cloning notification.");
                return isNotificationAdded;
            }

            this.GetLogger<NotificationRepo>().Info($"Attempting to add {toAdd.NotificationTitle} to the database...");
        
            using RalroViaDataContext db = new (DbPath);
            // The clone keeps the source's Id, so if a row with that Id already exists the save
            // fails, the catch logs it, and the method returns false.
            await db.Notifications.AddAsync(toAdd).ConfigureAwait(false);
           
            await db.SaveChangesAsync().ConfigureAwait(false);
            
            this.GetLogger<NotificationRepo>().Info($"Successfully added {toAdd.NotificationTitle} to the database.");
            
            // Set only after SaveChanges has returned, so true means the row was written.
            isNotificationAdded = true;
        }
        catch (Exception ex)
        {
            this.GetLogger<NotificationRepo>().Error($"Error adding {notification.NotificationTitle} to the database.", ex);
        }
        
        return isNotificationAdded;
    }

    public async Task ClearAllNotificationsAsync()
    {
        try
        {
            this.GetLogger<NotificationRepo>().Info("Attempting to delete all notifications...");
            using RalroViaDataContext db = new (DbPath);
            // Every notification is loaded and marked for removal, then one SaveChanges deletes
            // them all together; on an empty table nothing is marked and the save changes nothing.
            var notifications = db.Notifications.Select(n => n);
        
            foreach (var n in notifications)
            {
                db.Notifications.Remove(n);
            }
        
            await db.SaveChangesAsync().ConfigureAwait(false);
            this.GetLogger<NotificationRepo>().Info("Successfully deleted all notifications.");
        }
        catch (Exception ex)
        {
            // The error is logged but not rethrown, so a caller cannot tell a failed clear from a
            // successful one.
            this.GetLogger<NotificationRepo>().Error("Error deleting all notifications.", ex);
        }
    }

    public async Task<bool> DeleteNotificationAsync<T>(INotification notification) where T : NotificationBase
    {
        try
        {
            this.GetLogger<NotificationRepo>().Info($"Attempting to delete {notification.NotificationTitle}...");
            
            using RalroViaDataContext db = new (DbPath);
            // Every row of type T is loaded into memory before the Id is matched. A stored row
            // with the same Id but a different type is not found, and the method returns false
            // without logging.
            var dbNotification = db.Notifications.OfType<T>().ToList().FirstOrDefault(n => n.Id == notification.Id);

            if (dbNotification == null)
            {
                return false;
            }
        
            db.Notifications.Remove(dbNotification);
        
            this.GetLogger<NotificationRepo>().Info($"Successfully deleted {notification.NotificationTitle}.");
            await db.SaveChangesAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            this.GetLogger<NotificationRepo>().Error($"Error deleting {notification}.", ex);
            return false;
        }
    }

    /// <summary>
    /// Newest first. The results are materialised before the context is disposed; returning the
    /// bare query would fail once the using block ends.
    /// </summary>
    public async Task<IEnumerable<INotification>> EnumerateAllNotificationsAsync()
    {
        using RalroViaDataContext db = new (DbPath);
        return await db.Notifications
            .OrderByDescending(j => j.CreationDateTime)
            .ToArrayAsync();
    }

    /// <summary>
    /// Exact match on AccountEmail, newest first, read into an array before the context closes.
    /// </summary>
    public async Task<IEnumerable<INotification>> GetAllAccountRelatedNotifications(string accountEmail)
    {
        using RalroViaDataContext db = new (DbPath);
        
        return await db
            .Notifications
            .Where(n => n.AccountEmail == accountEmail)
            .OrderByDescending(j => j.CreationDateTime)
            .ToArrayAsync()
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Same pattern as the account query, keyed on PrinterSerialNumber.
    /// </summary>
    public async Task<IEnumerable<INotification>> GetAllPrinterRelatedNotifications(string printerSerialNumber)
    {
        using RalroViaDataContext db = new (DbPath);
        return await db
            .Notifications
            .Where(n => n.PrinterSerialNumber == printerSerialNumber)
            .OrderByDescending(j => j.CreationDateTime)
            .ToArrayAsync()
            .ConfigureAwait(false);
    }

    public async Task<bool> UpdateExistingNotificationAsync (INotification notification)
    {
        using RalroViaDataContext db = new (DbPath);
        // The lookup is by Id across all notification types and sits outside the try, so a failed
        // query reaches the caller instead of returning false.
        var dbNotification = await db.Notifications.Where(n => n.Id == notification.Id).FirstOrDefaultAsync().ConfigureAwait(false);

        if (dbNotification == null)
        {
            this.GetLogger<NotificationRepo>().Error("Error updating notification: notification not found.");
            return false;
        }
        
        try
        {
            // The stored row is tracked, so the values CopyTo writes become the UPDATE on save. If
            // the stored row is a different type from the incoming one, ErrorNotification.CopyTo
            // throws, the catch logs it, and the method returns false.
            notification.CopyTo(dbNotification);
            await db.SaveChangesAsync().ConfigureAwait(false);
            this.GetLogger<NotificationRepo>().Info("Successfully updated notification.");
            return true;    
        }
        catch (Exception e)
        {
            this.GetLogger<NotificationRepo>().Error("Error updating notification.", e);
        }
        return false;
    }
}
