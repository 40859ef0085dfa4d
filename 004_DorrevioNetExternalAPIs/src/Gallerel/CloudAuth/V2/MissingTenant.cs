/*
 * Two exception types for authentication failures; each passes an optional message and cause to
 * AuthenticationException.
 */
using System;
using System.Security.Authentication;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2
{
    public class MissingTenant : AuthenticationException
    {
        public MissingTenant(string msg = null, Exception cause = null): base(msg, cause) {}
    }

    public class MissingAdmin : AuthenticationException
    {
        public MissingAdmin(string msg = null, Exception cause = null) : base(msg, cause) { }
    }
}
