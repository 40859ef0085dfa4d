/*
 * Defines authentication failures as AuthenticationException subclasses. Catching AuthError
 * handles BadUser and BadAccount, and each constructor passes an optional message and inner
 * exception to its base.
 */
using System;
using System.Security.Authentication;

namespace Dorrevio.Net.Managers.Authentication
{
    public class AuthError : AuthenticationException
    {
        public AuthError(string msg = null, Exception ex = null) : base(msg, ex) 
        {   
        }
    }

    public class BadUser : AuthError
    {
        public BadUser(string msg = null, Exception ex = null) : base(msg, ex)
        {
        }
    }

    public class BadAccount : AuthError
    {
        public BadAccount(string msg = null, Exception ex = null) : base(msg, ex)
        {
        }
    }
}
