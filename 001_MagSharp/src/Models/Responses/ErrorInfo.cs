namespace MagSharp.Models.Responses;

/// <summary>
/// Information about a printer error.
/// </summary>
public record ErrorInfo()
{
    /// <summary>
    /// Gets the canonical error code. For example: XX:NN.
    /// </summary>
    public string ErrorCode => $"{MajorCode:D2}:{MinorCode:D2}";

    /// <summary>
    /// Gets the Major Error Code. Defines the type of the error.
    /// </summary>
    public int MajorCode { get; init; }

    /// <summary>
    /// Gets the Minor Error Code. Provides extra information (under a major category).
    /// </summary>
    public int MinorCode { get; init; }

    /// <summary>
    /// Gets a custom error message if available, or the default message.
    /// </summary>
    public string Message { get; init; } = String.Empty;

    /// <summary>
    /// Gets a value indicating whether the error can be retried.
    /// </summary>
    public bool CanRetry { get; init; }

    /// <summary>
    /// Gets a value indicating whether the error can be cancellable.
    /// </summary>
    public bool CanCancel { get; init; }
}
