namespace ElmeVio.Components;

/// <summary>
/// The answer to a confirmation dialog; None means nothing was asked or no answer was given.
/// </summary>
public enum ConfirmationResult
{
    None,
    Yes,
    No,
    Cancel
}
