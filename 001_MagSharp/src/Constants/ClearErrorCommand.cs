/*
 * String values for retrying or cancelling the current print job after an error.
 */
namespace MagSharp.Constants;

public static class ClearErrorCommand
{
    public const string RetryCurrentPrintJob = "retry-current-print-job";

    public const string CancelCurrentPrintJob = "cancel-current-print-job";
}
