using System;

namespace Dorrevio.Net.Models
{
    [Serializable]
    public enum AgentErrorCode
    {
        //We don't want 0, object may not be initialized well.
        Unknown = 0,

        /// <summary>
        /// Codes run in bands: 200 is success, 40x means partly processed, 50x are failures.
        /// </summary>
        Success = 200,

        UnableToProcessSomeFiles = 400,

        UnableToProcessSomeFolders = 401,

        CriticalError = 500,

        DiskError = 501,

        NetworkError = 502,
        NONE,
        None = NONE,
        USER_REQUEST = 505,
    }
}
