/*
 * Defines an abstract base for data-access errors, derived from SystemException, and two concrete
 * kinds that callers can throw and catch separately. Every constructor only forwards the message
 * and inner exception to its base.
 */
using System;

namespace Dorrevio.Net.DataAccessException
{
    /// <summary>
    /// Being abstract, it can't be thrown directly; catching it covers both subclasses below.
    /// </summary>
    public abstract class DorrevioDataAccessException : SystemException
    {

        public DorrevioDataAccessException()
        {
        }

        public DorrevioDataAccessException(string message)
            : base(message)
        {
        }

        public DorrevioDataAccessException(string message, Exception ex)
            : base(message, ex)
        {
        }

    }

    public class DorrevioNullObjectReferenceException : DorrevioDataAccessException
    {

        public DorrevioNullObjectReferenceException()
        {
        }

        public DorrevioNullObjectReferenceException(string message)
            : base(message)
        {
        }

        public DorrevioNullObjectReferenceException(string message, Exception ex)
            : base(message, ex)
        {
        }

    }

    /// <summary>
    /// It is caught separately from the null-reference kind, though neither carries extra data.
    /// </summary>
    public class DorrevioDirectObjectReferenceException : DorrevioDataAccessException
    {

        public DorrevioDirectObjectReferenceException()
        {
        }

        public DorrevioDirectObjectReferenceException(string message)
            : base(message)
        {
        }

        public DorrevioDirectObjectReferenceException(string message, Exception ex)
            : base(message, ex)
        {
        }

    }

}
