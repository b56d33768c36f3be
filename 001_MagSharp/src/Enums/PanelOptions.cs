/*
 * Four panel choices with default numbering, from YMCKO 0 to K 3.
 */
namespace MagSharp.Enums;

public enum PanelOptions
{
    YMCKO,
    YMCK,
    KO,
    K
}
