/*
 * Which key, if any, turns a press into a full swap.
 */
namespace BrasaVo.ArmorStandSwap
{
    public enum ModifierKey
    {
        None = 0,
        Shift = 1,
        Ctrl = 2,
        Alt = 3,
        Always = 4,
    }
}
