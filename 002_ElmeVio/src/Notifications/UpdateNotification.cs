namespace ElmeVio.Notifications
{
    using System;

    /// <summary>
    /// Represents a notification related to an update, including details about the update type, version changes, and
    /// associated component information.
    /// </summary>
    /// <remarks>This class inherits from <see cref="NotificationBase"/> and implements the <see
    /// cref="INotification"/> interface. It is used to encapsulate information about updates, such as the nature of the
    /// update, the component being updated, and the recommended actions or alternatives.</remarks>
    public class UpdateNotification : NotificationBase, INotification
    {
        /// <summary>
        /// Gets or sets the identifier of the new version.
        /// Only required for UpdateType.Firmware and UpdateType.Software
        /// </summary>
        public string? NewVersion { get; set; }

        /// <summary>
        /// Gets or sets the version identifier of the previous version.
        /// Only required for UpdateType.Firmware and UpdateType.Software
        /// </summary>
        public string? OldVersion { get; set; }

        /// <summary>
        /// Gets or sets the action to be performed as part of the operation.
        /// Only required for UpdateType.Knowledge
        /// </summary>
        public string? Action { get; set; }

        /// <summary>
        /// Gets or sets the alternative value to be used if the primary option is not available.
        /// Only required for UpdateType.Knowledge
        /// </summary>
        public string? Alternative { get; set; }

        /// <summary>
        /// Gets or sets the name of the component.
        /// Not required but recommended for UpdateType.Knowledge and is required for UpdateType.Firmware and UpdateType.Software
        /// </summary>
        public string? ComponentName { get; set; }

        /// <summary>
        /// Gets or sets the type of update to be performed.
        /// </summary>
        public UpdateType UpdateType { get; set; }

        /// <summary>
        /// Creates a deep copy of the current notification instance.
        /// </summary>
        /// <returns>A new <see cref="INotification"/> instance that is a deep copy of the current notification.</returns>
        public override INotification Clone()
        {
            // This also copies the update-specific fields. Keep the list in step with CopyTo and
            // with the properties above.
            return new UpdateNotification
            {
                Id = Id,
                NewVersion = NewVersion,
                OldVersion = OldVersion,
                ComponentName = ComponentName,
                Action = Action,
                Alternative = Alternative,
                UpdateType = UpdateType,
                CreationDateTime = CreationDateTime,
                DeletionDateTime = DeletionDateTime,
                NotificationMessage = NotificationMessage,
                NotificationTitle = NotificationTitle,
                PrinterSerialNumber = PrinterSerialNumber,
                AccountEmail = AccountEmail,
                IsTiedToAccount = IsTiedToAccount,
                IsDismissed = IsDismissed
            };
        }

        /// <summary>
        /// Copies the properties of the current update notification to the specified destination object.
        /// </summary>
        /// <remarks>This method is used to transfer the properties of the current update notification to
        /// a new instance. It ensures that all relevant properties are duplicated, allowing the target object to
        /// represent the same notification state as the current object.</remarks>
        /// <param name="target">The destination <see cref="INotification"/> object where the properties will be copied. Must be a valid
        /// instance of <see cref="UpdateNotification"/>.</param>
        /// <exception cref="InvalidCastException">Thrown if the <paramref name="target"/> is not of type <see cref="UpdateNotification"/>.</exception>
        public override void CopyTo(INotification target)
        {
            // As with prompts, Id is not copied, so the target row keeps its key while every other
            // field is overwritten, UpdateType included.
            if (target is UpdateNotification update)
            {
                update.CreationDateTime = CreationDateTime;
                update.DeletionDateTime = DeletionDateTime;
                update.NotificationTitle = NotificationTitle;
                update.NotificationMessage = NotificationMessage;
                update.PrinterSerialNumber = PrinterSerialNumber;
                update.AccountEmail = AccountEmail;
                update.IsTiedToAccount = IsTiedToAccount;
                update.IsDismissed = IsDismissed;
                update.NewVersion = NewVersion;
                update.OldVersion = OldVersion;
                update.ComponentName = ComponentName;
                update.Action = Action;
                update.Alternative = Alternative;
                update.UpdateType = UpdateType;
            }
            else
            {
                // The message is fixed and does not name the actual target type.
                throw new InvalidCastException("Target is not an UpdateNotification");
            }
        }
    }
}
