/*
 * Wraps a caught exception in a DorrevioException that carries an application name, context, error
 * code, severity, URL and a fresh GUID, logs it twice and marks it as logged. The public
 * LogException overloads join source and context with " | " and funnel into one private overload.
 * That overload builds the wrapper through InitException and maps severity to a log4net level. It
 * writes the message at that level, then again at Debug with the wrapper attached.
 */
using System;
using log4net;
using log4net.Core;

namespace Dorrevio.Net.Utility
{
    [Serializable()]
    public class DorrevioException : Exception
    {

        /// <summary>
        /// A GUID is generated per instance at construction, giving each wrapper its own
        /// identifier.
        /// </summary>
        private readonly string _exceptionID = System.Guid.NewGuid().ToString();

        public string ExceptionID
        {
            get { return _exceptionID; }
        }

        /// <summary>
        /// Defines the product name
        /// </summary>
        public string ApplicationName
        {
            get; set;
        }
        /// <summary>
        /// Defines the information related to the exception using this property
        /// </summary>
        public string Context
        {
            get;
            set;
        }
        /// <summary>
        /// Defines the Application Error code
        /// </summary>
        public ERROR_CODE ErrorCode
        {
            get;
            set;
        }
        /// <summary>
        /// Defines the Error Severity of the Exception
        /// </summary>
        public ERROR_SEVERITY Severity
        {
            get;
            set;
        }
        public int? DomainUserId
        {
            get;
            set;
        }
        public string Url
        {
            get;
            set;
        }
        /// <summary>
        /// This hides the base StackTrace with a settable one. LogException copies the original
        /// trace here because the wrapper is created rather than thrown, so its own base trace
        /// would be empty at that point.
        /// </summary>
        public string StackTrace
        {
            get;
            set;
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioException));



        public DorrevioException() { }
        public DorrevioException(string message) : base(message) { }
        public DorrevioException(string message, Exception innerException) : base(message, innerException) { }


        public static string mSourceName = null;
        public static bool mUseEventLogger = true;

        private static int _DomainUserID = 0;

        /// <summary>
        /// LogException sets this to true once both log calls have run.
        /// </summary>
        public bool AlreadyLogged = false;

        /// <summary>
        /// Determines application name from Exception source information
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        private static string GetApplicationName(Exception ex)
        {
            string strApp = "";
            strApp = ex.Source;
            return strApp;
        }


        /// <summary>
        /// The message serves as the whole context, and the URL is empty.
        /// </summary>
        public static DorrevioException LogException(string message, ERROR_CODE dorrevioErrorCode, ERROR_SEVERITY errorSeverity, Exception ex)
        {
            return LogException(message, dorrevioErrorCode, errorSeverity, ex, null, null, string.Empty);
        }

        public static DorrevioException LogException(string source, string context
            , ERROR_CODE dorrevioErrorCode, ERROR_SEVERITY errorSeverity
            , System.Exception ex)
        {
            // For example, source "Orders" and context "Save" give the context "Orders | Save",
            // and the logged line reads "Orders | Save: " followed by the original message.
            return LogException(source + " | " + context, dorrevioErrorCode, errorSeverity, ex, null, null, string.Empty);
        }

        public static DorrevioException LogException(string source, string context
            , ERROR_CODE dorrevioErrorCode, ERROR_SEVERITY errorSeverity, Exception ex, string sourceUrl)
        {
            return LogException(source + " | " + context, dorrevioErrorCode, errorSeverity, ex, null, null, sourceUrl);
        }
        private static DorrevioException LogException(string context
            , ERROR_CODE dorrevioErrorCode, ERROR_SEVERITY errorSeverity, Exception ex
            , object entityName, object entityID, string sourceUrl)
        {
            // Application name
            string app = GetApplicationName(ex);

            //create the exception and copy original properties.
            DorrevioException ret = InitException(ex);

            ret.ApplicationName = app;
            ret.Context = context;
            ret.ErrorCode = dorrevioErrorCode;
            ret.Severity = errorSeverity;
            ret.StackTrace = ex.StackTrace;
            ret.Url = sourceUrl;
            ret.DomainUserId = _DomainUserID;
            if (entityName != null)
            {
                // Data is added only when an entity name is given. Every public overload passes
                // null, so none of them reach this branch.
                ret.Data.Add(entityName, entityID);
            }
            // The lookup throws KeyNotFoundException for any severity missing from the
            // SeverityConversion map.
            Level lvl = errorSeverity.ToLogLevel();

            string vLogMessage = context + ": " + ex.Message;
            // This entry goes out at the mapped level with no exception attached.
            log.Logger.Log(typeof(DorrevioException), lvl, vLogMessage, null);
            // This repeats the message at Debug with the wrapper attached, so its details appear
            // only when Debug is enabled.
            log.Logger.Log(typeof(DorrevioException), Level.Debug, vLogMessage, ret);
            ret.AlreadyLogged = true;
            return ret;
        }

        private static DorrevioException InitException(Exception _exception)
        {
            if (_exception == null)
            {
                throw new ArgumentNullException("e");
            }

            // create a new DorrevioException and initialize the base exception properties
            // with those of the passed-in exception.
            DorrevioException te = new DorrevioException(_exception.Message, _exception);

            Exception be = _exception.GetBaseException();

            return te;
        }

    }

}
