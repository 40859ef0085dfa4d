/*
 * Defines a small authentication exception hierarchy in which BadUser and BadAccount derive from
 * AuthError, itself an AuthenticationException, so one catch of AuthError handles both.
 */
using System;
using System.Security.Authentication;

namespace Dorrevio.Net.Managers.Authentication
{
	/// <summary>
	/// Custom authentication exceptions.
	/// </summary>
	public class AuthError : AuthenticationException
	{
		/// <summary>
		/// Both arguments default to null and go straight to AuthenticationException; the
		/// subclasses below forward theirs through here.
		/// </summary>
		public AuthError(string msg = null, Exception ex = null) : base(msg, ex) { }
	}

	public class BadUser : AuthError
	{
		public BadUser(string msg = null, Exception ex = null) : base(msg, ex) { }
	}

	public class BadAccount : AuthError
	{
		public BadAccount(string msg = null, Exception ex = null) : base(msg, ex) { }
	}
}
