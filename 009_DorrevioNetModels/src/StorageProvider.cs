/*
 * Storage providers; None is 0, then CF is 1 and OPENSTACK is 2.
 */
namespace Dorrevio.Net.Models
{
    public enum StorageProvider
    {
        None = 0,
        CF,
        OPENSTACK,
    }
}
