/*
 * Defines an exception wrapper that carries application, context, error code, severity, user and
 * URL details. Every public LogException overload passes into the private seven-argument overload.
 * That overload wraps the caught exception, writes two log4net entries and marks the wrapper as
 * logged. Callers get the wrapper back to rethrow or inspect.
 */
using System;
using log4net;
using Level = log4net.Core.Level;

namespace Dorrevio.Net.Utility
{
    [Serializable]
    public class DorrevioException : Exception
    {
        /// <summary>
        /// A fresh GUID for each instance, so two wrappers of the same error can still be told
        /// apart in logs.
        /// </summary>
        public string ExceptionID { get; } = Guid.NewGuid().ToString();

        public DorrevioException() : base(){}
        public DorrevioException(string message) : base(message) {}
        public DorrevioException(string message, Exception innerException) : base(message, innerException) {}

        public string ApplicationName { get; set; }
        public string Context { get; set; }
        public ERROR_CODE ErrorCode { get; set; }
        public ERROR_SEVERITY Severity { get; set; }
        public int? DomainUserId { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Hides the base StackTrace with a settable copy; LogException fills it from the wrapped
        /// exception, so it shows where the original error was thrown.
        /// </summary>
        public string StackTrace { get; set; }

        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioException));
        public bool AlreadyLogged = false;

        public static string mSourceName = null;
        public static bool mUseEventLogger = true;

        private static int _DomainUserID = 0;


        private static string GetApplicationName(Exception ex)
        {
            return ex.Source;
        }

        public static DorrevioException LogException(string message, ERROR_CODE dorrevioErrorCode, ERROR_SEVERITY errorSeverity, Exception ex)
        {
            return LogException(message, dorrevioErrorCode, errorSeverity, ex, null, null, string.Empty);
        }

        public static DorrevioException LogException(string source, string context, ERROR_CODE dorrevioErrorCode, ERROR_SEVERITY errorSeverity, Exception ex)
        {
            // Context becomes "source | context"; for example, "Billing" and "Load" give "Billing
            // | Load".
            return LogException(source + " | " + context, dorrevioErrorCode, errorSeverity, ex, null, null, string.Empty);
        }

        public static DorrevioException LogException(string source, string context, ERROR_CODE dorrevioErrorCode, ERROR_SEVERITY errorSeverity, Exception ex, string sourceUrl)
        {
            return LogException(source + " | " + context, dorrevioErrorCode, errorSeverity, ex, null, null, sourceUrl);
        }

        private static DorrevioException LogException(string context, ERROR_CODE dorrevioErrorCode, ERROR_SEVERITY errorSeverity, Exception ex, object entityName, object entityID, string sourceUrl)
        {
            // ex must be non-null; the application name is simply the wrapped exception's Source.
            string appName = GetApplicationName(ex);

            var ne = InitException(ex);
            ne.ApplicationName = appName;
            ne.Context = context;
            ne.ErrorCode = dorrevioErrorCode;
            ne.Severity = errorSeverity;
            ne.StackTrace = ex.StackTrace;
            ne.Url = sourceUrl;
            ne.DomainUserId = _DomainUserID;

            // The public overloads all pass a null entityName, so Data stays empty through them.
            if (entityName != null)
                ne.Data.Add(entityName, entityID);


            // Throws KeyNotFoundException if the severity has no entry in SeverityConversion's
            // map.
            Level logSeverity = SeverityConversion.ToLogLevel(errorSeverity);
#pragma warning disable 618
            string added_msg = context + ": " + ex.Message;
            // The first entry goes out at the mapped level with no exception attached, and the
            // second goes out at Debug with the wrapper attached, so full exception rendering
            // appears only in debug output; 618 is the obsolete-member warning.
            log.Logger.Log(typeof(DorrevioException),
                           logSeverity, added_msg, null);
            log.Logger.Log(typeof(DorrevioException),
                           Level.Debug, added_msg, ne);
#pragma warning restore 618

            // Callers can check this flag to avoid logging the same failure a second time.
            ne.AlreadyLogged = true;
            return ne;
        }

        private static DorrevioException InitException(Exception _exception)
        {
            if (_exception == null)
            {
                throw new ArgumentNullException("e");
            }

            // The wrapper copies the message and keeps the original as InnerException, which
            // Extensions.Unwrapped relies on.
            var retException = new DorrevioException(_exception.Message, _exception);

            return retException;
        }
    }
}
