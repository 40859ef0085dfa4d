/*
 * Defines enums with explicit numeric values for environments, databases, subsystems and URL
 * types. Because the numbers are explicit, each member keeps its value if members are reordered.
 */
namespace Dorrevio.Net.Managers
{
    public enum Environments
    {
        STAG = 0,
        PROD = 1,
        RELEASE = 2,
        LOCAL = 3,
        QA = 4,
        TEST = 5,
        BUILD = 6,
        ALL = 7
    }

    public enum Dbs
    {
        Core = 0,
        Auditing = 1,
        FRS = 2,
        Backup = 3,
        Billing = 4
    }

    public enum Subsystems
    {
        Auth = 0,
        PrivateAuth = 1,
        CloudFiles = 2,
        RSE = 3,
        Memcache = 4,
        CloudDriveAPI = 5,
        ControlPanel = 6,
        SqlDB = 7
    }

    public enum UrlType
    {
        Http = 0,
        Ping = 1
    }
}
