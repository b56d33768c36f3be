/*
 * Five card sizes with default numbering: CR80 is 0 and Xtended140 is 4.
 */
namespace MagSharp.Enums;

public enum CardSize
{
    CR80,
    CR79,
    Xtended,
    Xtended128,
    Xtended140
}
