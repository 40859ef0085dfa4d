/*
 * Flavor values run from Default (0) to Agent (8). Fgc aliases DorrevioCloudServer (3), and
 * Gallerel restarts numbering at 10, so Fgo is 15.
 */
namespace Dorrevio.Net.Models
{
    public enum Flavor
    {
        Default = 0,

        Unknown,

        PersonalMachine,

        DorrevioCloudServer,

        DorrevioCloudDatabase,

        DorrevioCloudSite,

        PrivateCloud,

        Dedicated,
        Agent,
        Fgc = DorrevioCloudServer,
        Gallerel = 10,
        LinuxSemiManaged,
        MSSQL,
        Remote,
        Osc,
        Fgo,
    }
}
