using System;

namespace Dorrevio.Net.Core.Identity.Response.Common
{
    /// <summary>
    /// Service Role
    /// </summary>
    [Serializable]
    public class Role
    {
        /// <summary>
        /// Role Id
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// Role Name
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Role Tenant Id
        /// </summary>
        public string tenantId { get; set; }
    }
}
