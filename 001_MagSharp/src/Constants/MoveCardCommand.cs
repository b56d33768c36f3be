/*
 * String values for card-movement commands: resetting the print engine, standby, encoding
 * positions, front, back, flip, eject and reject.
 */
namespace MagSharp.Constants;

public static class MoveCardCommand
{
    public const string ClearPrintEngine = "initialise";

    public const string ToStandby = "to-standby";

    public const string ToContact = "to-contact";

    public const string ToContactless = "to-contactless";

    public const string ToFront = "to-front";

    public const string ToBack = "to-back";

    public const string Flip = "flip";

    public const string Eject = "eject";

    public const string Reject = "reject";
}
