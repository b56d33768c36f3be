/*
 * String values naming the internal and external encoder modes.
 */
namespace MagSharp.Constants;

public static class EncoderMode
{
    public const string Internal = "internal";

    public const string External = "external";
}
