/*
 * Lists the two stochastic types a caller can select.
 */
namespace Magpie.Types
{
    public enum StocasticType
    {
        Bernouli, Gaussian
    }
}
