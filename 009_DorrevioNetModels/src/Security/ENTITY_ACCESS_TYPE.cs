/*
 * Access levels are DENIED 0, READ_WRITE 1, READ 2 and WRITE 3; every other name is an alias of
 * one of these.
 */
namespace Dorrevio.Net.Models.Security
{
    public enum ENTITY_ACCESS_TYPE
    {
        DENIED = 0,

        READ_WRITE,

        READ,

        WRITE,
        CREATE = READ_WRITE,
        Create = READ_WRITE,
        DISPLAY = READ,
        Edit = WRITE,
        Modify = WRITE,
        OWNER = READ_WRITE,
        Read = READ,
        Update = WRITE,
        Write = WRITE,
    }
}
