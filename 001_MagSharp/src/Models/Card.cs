/*
 * Immutable description of one print job: card size, copies, duplex flag, optional front/back
 * sides and magnetic-stripe data.
 */
using MagSharp.Enums;

namespace MagSharp.Models;
public record Card
{
    public bool Duplex { get; init; }
    public uint Copies { get; init; }
    public CardSize Size { get; init; }
    public Side? Front { get; init; }
    public Side? Back { get; init; }
    public MagEncodingOptions? MagEncoding { get; init; }
}
