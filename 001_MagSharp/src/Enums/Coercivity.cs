/*
 * Three coercivity levels with default numbering: Low 0, Medium 1, High 2.
 */
namespace MagSharp.Enums;

public enum Coercivity
{
    Low,
    Medium,
    High
}
