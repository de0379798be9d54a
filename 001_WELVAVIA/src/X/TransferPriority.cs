/*
 * Transfer priority, Normal at zero or High.
 */
namespace WELVAVIA.X
{
    public enum TransferPriority
    {
        Normal,
        High
    }
}
