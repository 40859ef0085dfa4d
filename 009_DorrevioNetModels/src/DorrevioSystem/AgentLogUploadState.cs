/*
 * Log upload stages 0 to 2; RequestMade aliases Requested (0).
 */
namespace Dorrevio.Net.Models.DorrevioSystem
{
    public enum AgentLogUploadState
    {
        Requested = 0,

        Started,

        Finished,
        RequestMade = Requested,
    }
}
