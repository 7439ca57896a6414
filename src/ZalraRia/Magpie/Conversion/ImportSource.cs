/*
 * Lists the three sources the conversion code can import from.
 */
namespace ZalraRia.Magpie.Conversion;

public enum ImportSource
{
    SwiftPickup,
    FloatingItems,
    LegacyFloatingItems,
}
