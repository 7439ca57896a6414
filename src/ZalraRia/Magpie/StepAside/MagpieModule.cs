/*
 * Four single-bit module flags that combine into one value; None is zero.
 */
namespace ZalraRia.Magpie.StepAside;

[Flags]
public enum MagpieModule
{
    None = 0,
    Pickup = 1,
    Merge = 2,
    Float = 4,
    Loot = 8,
}
