/*
 * A serializable role record. LoginTicketData compares its name, ignoring case, to decide create
 * and admin rights.
 */
using System;

namespace Dorrevio.Net.Core.Identity.Response.Common
{
    [System.Serializable()]
    public class Role
    {
        public string id { get; set; }
        public string name { get; set; }
        public string tenantId { get; set; }
     
    }
}
