/*
 * Size units numbered from 0 in declared order, b through PB.
 */
namespace Dorrevio.Net.Models
{
    public enum StorageUnit
    {
        b,
        KB,
        MB,
        GB,
        PB
    }
}
