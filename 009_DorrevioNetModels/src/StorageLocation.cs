/*
 * Storage locations numbered from 0 in declared order, DFW to HKG.
 */
namespace Dorrevio.Net.Models
{
    public enum StorageLocation
    {
        DFW = 0,
        LON,
        ORD,
        SYD,
        IAD,
        HKG
    }
}
