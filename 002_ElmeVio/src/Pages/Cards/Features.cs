/*
 * A mutable value type holding nine independent boolean flags, all false in a default instance.
 */
using BlazorBootstrap;

namespace ElmeVio.Pages.Cards;

/// <summary>
/// As a struct, assigning or passing it copies every flag, so changing a copy leaves the original
/// unchanged.
/// </summary>
public struct Features {
   public bool portrait { get; set; }
   public bool doubleSided { get; set; }
   public bool ISOstripe { get; set; }
   public bool JISstripe { get; set; }
   public bool smartChip6pin { get; set; }
   public bool smartChip8pin { get; set; }
   public bool holopatch { get; set; }
   public bool cutout { get; set; }
   public bool darkCard { get; set; }
}
