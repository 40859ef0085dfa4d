/*
 * Two AuthenticationException subtypes let callers handle a missing tenant separately from a
 * missing admin. Both pass an optional message and inner exception to the base constructor.
 */
using System;
using System.Security.Authentication;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2
{    /// <summary>
     /// Exception thrown when tenant is not found
     /// </summary>
    public class MissingTenant : AuthenticationException
    {
        /// <summary>
        /// Both arguments are optional, so the exception can be created with no message or cause.
        /// </summary>
        public MissingTenant(string msg = null, Exception cause = null) : base(msg, cause) { }
    }

    /// <summary>
    /// Exception thrown when the admin is not found
    /// </summary>
    public class MissingAdmin : AuthenticationException
    {
        public MissingAdmin(string msg = null, Exception cause = null) : base(msg, cause) { }
    }
}
