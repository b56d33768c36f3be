namespace ElmeVio.Notifications
{
    using System;

    /// <summary>
    /// Represents a notification that prompts a user for interaction or input.
    /// </summary>
    /// <remarks>A <see cref="PromptNotification"/> is typically used to display a message or request that
    /// requires user attention or response. This class inherits from <see cref="NotificationBase"/>, providing a
    /// foundation for notification-related functionality.</remarks>
    public class PromptNotification : NotificationBase, INotification
    {
        /// <summary>
        /// Creates a deep copy of the current notification instance.
        /// </summary>
        /// <returns>A new <see cref="INotification"/> instance that is a deep copy of the current notification.</returns>
        public override INotification Clone()
        {
            // Every field is value-copied. All of them are strings, dates or flags, so the copy
            // shares no mutable state with the source.
            return new PromptNotification
            {
                Id = Id,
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
        /// Copies the properties of the current prompt notification to the specified destination object.
        /// </summary>
        /// <remarks>This method is used to transfer the properties of the current prompt notification to
        /// another instance. It ensures that all relevant properties are duplicated, allowing the target object to
        /// represent the same notification state as the current object.</remarks>
        /// <param name="target">The destination <see cref="INotification"/> object where the properties will be copied. Must be a valid
        /// instance of <see cref="PromptNotification"/>.</param>
        /// <exception cref="InvalidCastException">Thrown if the <paramref name="target"/> is not of type <see cref="PromptNotification"/>.</exception>
        public override void CopyTo(INotification target)
        {
            // Id is left out of the copy, so the target keeps its own identity and only its
            // content changes. Any field added to this class must be added here and in Clone.
            if (target is PromptNotification prompt)
            {
                prompt.CreationDateTime = CreationDateTime;
                prompt.DeletionDateTime = DeletionDateTime;
                prompt.NotificationTitle = NotificationTitle;
                prompt.NotificationMessage = NotificationMessage;
                prompt.PrinterSerialNumber = PrinterSerialNumber;
                prompt.AccountEmail = AccountEmail;
                prompt.IsTiedToAccount = IsTiedToAccount;
                prompt.IsDismissed = IsDismissed;
            }
            else
            {
                // A target of the wrong type throws rather than being skipped, so a mismatched
                // call never passes silently.
                throw new InvalidCastException("Target is not a PromptNotification");
            }
        }

    }
}
