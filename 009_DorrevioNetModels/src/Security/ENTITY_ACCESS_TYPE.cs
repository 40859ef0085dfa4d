namespace Dorrevio.Net.Models.Security
{
    public enum ENTITY_ACCESS_TYPE
    {
        /// <summary>
        /// DENIED is 0, so an unset access type reads as DENIED.
        /// </summary>
        DENIED = 0,

        READ_WRITE,

        READ,

        WRITE,
        CREATE,
        Create,
        DISPLAY,
        Edit,
        Modify,
        OWNER,
        Read,
        Update,
        Write,
    }
}
