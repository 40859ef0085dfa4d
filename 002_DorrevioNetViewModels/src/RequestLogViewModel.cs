/*
 * Captures one HTTP request and its response status as a flat log record and converts it into the
 * RequestLog domain object. The context constructor reads timing values that earlier request
 * handling must have stored in HttpContext.Items, copies request line, body and content details,
 * serializes headers, cookies and items into text, picks agent details out of custom X- headers
 * and stamps the API's own build data from Build. The private CollectionToString overloads share
 * one format string and each turns a collection into a run of one-entry JSON-like lines, or null
 * when there is nothing to write. Properties the constructor does not fill stay null, false or
 * zero, and the implicit conversion carries every property across one to one.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// Represents API log entry viewmodel object
    /// </summary>
    public class RequestLogViewModel : ViewModelBase
    {
        /// <summary>
        /// The doubled braces are escapes for string.Format, so each entry renders as a one-pair
        /// object followed by CRLF; key Accept with value text/plain gives {"Accept": "text/plain"}
        /// and a line break. Keys and values are inserted as they are, so a quote inside a value is
        /// not escaped.
        /// </summary>
        private const string LOG_COLLECTION_FORMAT = "{{\"{0}\": \"{1}\"}}\r\n";

        /// <summary>
        /// The primary key for the request log view
        /// </summary>
        public int RequestLogId { get; set; }

        /// <summary>
        /// The time the request received the request
        /// </summary>
        public DateTime RequestTS { get; set; }

        /// <summary>
        /// The time the server finished responding to the request
        /// </summary>
        public DateTime ResponseTS { get; set; }

        /// <summary>
        /// The unique id for each request
        /// </summary>
        public string RequestGUID { get; set; }

        /// <summary>
        /// The time that the response had taken to complete in milliseconds
        /// </summary>
        public double ElapsedTimeMS { get; set; }

        /// <summary>
        /// The status code of the response such as 500 (Internal Server Error) or 404 (Not Found).  See: http://www.w3.org/Protocols/rfc2616/rfc2616.txt
        /// </summary>
        public int ResponseStatusCode { get; set; }

        /// <summary>
        /// The describes the status code such as 'Internal Server Error' or 'Not found'. See: http://www.w3.org/Protocols/rfc2616/rfc2616.txt
        /// </summary>
        public string ResponseStatusDescription { get; set; }

        /// <summary>
        /// The name of the user generating the request
        /// </summary>
        public string AuditName { get; set; }

        /// <summary>
        /// The name of the server processing the request
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// The website that is receiving the request
        /// </summary>
        public string Site { get; set; }

        /// <summary>
        /// The application path within the website 
        /// </summary>
        public string ApplicationPath { get; set; }

        /// <summary>
        /// The http method of the request, typically GET, POST, PUT, or DELETE
        /// </summary>
        public string HttpMethod { get; set; }

        /// <summary>
        /// The path segment of the url requested (e.g. http://tempuri.org/Users/index?name=bob - the path is /Users/index/)
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Additional information about the path
        /// </summary>
        public string PathInfo { get; set; }

        /// <summary>
        /// The physical path the request has been routed to such as c:\inetpub\wwwroot\index.cshtml
        /// </summary>
        public string PhysicalPath { get; set; }

        /// <summary>
        /// Whole url path + query string such as /Users/index/?name=bob - the path is /Users/index/ and query string is ?name=bob
        /// </summary>
        public string RawUrl { get; set; }

        /// <summary>
        /// Gets the full portion of the requested URL such as http://tempuri.org:8080/Users/index?name=bob
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// The browser in the User-Agent header of the request such as Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; .NET CLR 1.1.4322)
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// Gets the length, in bytes, of content sent by the client.
        /// </summary>
        public int? ContentLength { get; set; }

        /// <summary>
        /// Gets the MIME content type of the incoming request such as text/plain or Json
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Get the encoding used for the message body
        /// </summary>
        public string ContentEncoding { get; set; }

        /// <summary>
        /// The query string key / value pairs the request was accompanied with e.g. ?Name=Bob&Age=25 in HTTP://tempuri.org?Name=Bob will show Name=Bob and Age=25
        /// </summary>
        public string QueryString { get; set; }

        /// <summary>
        /// The Body of the request (POST/PUT)
        /// </summary>
        public string RequestBody { get; set; }

        /// <summary>
        /// Information about the client's browser such as version and platform
        /// </summary>
        public string Browser { get; set; }
        /// <summary>
        /// Serialized HTTP headers
        /// </summary>
        public string Headers { get; set; }
        /// <summary>
        /// Serialized HTTP Cookies
        /// </summary>
        public string Cookies { get; set; }
        /// <summary>
        /// Serialized HTTP Form
        /// </summary>
        public string Form { get; set; }
        /// <summary>
        /// Serialized HTTP Items
        /// </summary>
        public string Items { get; set; }
        /// <summary>
        /// Serialized HTTP Params
        /// </summary>
        public string Params { get; set; }
        /// <summary>
        /// Returns true if the incoming request was authenticated
        /// </summary>
        public bool IsAuthenticated { get; set; }
        /// <summary>
        /// Flag returns true if this was an SSL, i.e. https request
        /// </summary>
        public bool IsSecureConnection { get; set; }
        /// <summary>
        /// Server variables that are serialized as care delimited string
        /// </summary>
        public string ServerVariables { get; set; }
        /// <summary>
        /// Where this request was referred from.  This is not a url, but rather text like: 'GoogleSearch: Free movies' 
        /// </summary>
        public string UrlReferrer { get; set; }
        /// <summary>
        /// The ip address of the request, such as 203.0.113.1, typically used to determine source country
        /// </summary>
        public string UserHostAddress { get; set; }
        /// <summary>
        /// Additional information about the user hosting the request
        /// </summary>
        public string UserHostName { get; set; }
        /// <summary>
        /// The browser language from the request headers
        /// </summary>
        public string UserLanguages { get; set; }
        /// <summary>
        /// The log user based on impersonation or if no impersonation, the auth user
        /// </summary>
        public string LUB { get; set; }
        /// <summary>
        /// The Operating System versions of the agent making the call
        /// </summary>
        public string AgentOperatingSystem { get; set; }
        /// <summary>
        /// The Operating System version of the agent making the call
        /// </summary>
        public string AgentOperatingSystemVersion { get; set; }
        /// <summary>
        /// The BuildHash of the agent making the call
        /// </summary>
        public string AgentBuildHash { get; set; }
        /// <summary>
        /// The build date of the agent making the call
        /// </summary>
        public string AgentBuildDate { get; set; }
        /// <summary>
        /// The version of the agent making the call
        /// </summary>
        public string AgentVersion { get; set; }
        /// <summary>
        /// The name of the agent making the call
        /// </summary>
        public string AgentMachineName { get; set; }
        /// <summary>
        /// The timeoffset of the agent making the call
        /// </summary>
        public string AgentTimeOffSet { get; set; }
        /// <summary>
        /// The Git hash of the API making the call
        /// </summary>
        public string APIGitHash { get; set; }
        /// <summary>
        /// The API making the call
        /// </summary>
        public string APIVersion { get; set; }
        /// <summary>
        /// The build date of the API making the call
        /// </summary>
        public string APIBuildDate { get; set; }

        /// <summary>
        /// Empty constructor
        /// </summary>
        public RequestLogViewModel( )
        { }

        /// <summary>
        /// Constructor with an htttpcontext and string as params
        /// </summary>
        /// <param name="context">
        /// The HTTP context of the current request
        /// </param>
        /// <param name="requestBody">The body of the request</param>
        public RequestLogViewModel( HttpContext context, string requestBody )
        {
            // RequestStartedOn must be stored in Items as a DateTime before this constructor runs;
            // any other value, or none, makes the cast throw. It is compared with UtcNow below, so
            // the start time has to be in UTC for the elapsed time to be right.
            RequestTS = (DateTime)context.Items["RequestStartedOn"];
            ResponseTS = DateTime.UtcNow;
            // A missing RequestGUID item is logged as an empty string rather than null; any other
            // object is logged by its ToString text.
            RequestGUID = ( context.Items["RequestGUID"] != null ) ? context.Items["RequestGUID"].ToString( ) : "";
            // UtcNow is read again here instead of reusing ResponseTS, so the two can differ
            // slightly. Example: a start of 12:00:00.000 and a current time of 12:00:00.250 gives
            // 250 ms.
            ElapsedTimeMS = ( DateTime.UtcNow - (DateTime)context.Items["RequestStartedOn"] ).TotalMilliseconds;

            // The status code is whatever the response holds when this entry is built, so it
            // reflects only what has been set by that point.
            ResponseStatusCode = context.Response.StatusCode;

            // PathString and the PathBase below convert implicitly to strings; for a request to
            // /Users/index?name=bob, Path is /Users/index and the query is kept apart in
            // QueryString.
            Path = context.Request.Path;
            RequestBody = requestBody;
            // The request length is a long?; a missing length stays null, and in the default
            // unchecked context a length above int.MaxValue wraps, so 3,000,000,000 becomes
            // -1,294,967,296.
            ContentLength = context.Request.ContentLength.HasValue ? (int?)context.Request.ContentLength.Value : null;
            ContentType = context.Request.ContentType;
            ApplicationPath = context.Request.PathBase;
            HttpMethod = context.Request.Method;
            // QueryString.ToString includes the leading question mark, as in "?name=bob", and is
            // an empty string when the URL has no query.
            QueryString = context.Request.QueryString.ToString( );
            // Host.Host is the host name without its port, so tempuri.org:8080 is logged as
            // tempuri.org.
            Site = context.Request.Host.Host;
            AuditName = string.Empty;
            // Each call binds to the overload that matches the collection's static type: headers
            // to IHeaderDictionary, cookies to IRequestCookieCollection and Items to the object
            // dictionary. Items holds RequestStartedOn, read above, so that value appears again
            // inside this text.
            Headers = CollectionToString( context.Request.Headers );
            Cookies = CollectionToString( context.Request.Cookies );
            Items = CollectionToString( context.Items );

            // Each agent field is set only when its X- header is present and non-empty, so an
            // absent header leaves the property null. A header sent more than once converts to one
            // string with its values joined by commas.
            if (context != null && !string.IsNullOrEmpty(context.Request.Headers["X-AgentVersion"])) AgentVersion = context.Request.Headers["X-AgentVersion"];
            if (context != null && !string.IsNullOrEmpty(context.Request.Headers["X-BuildDate"])) AgentBuildDate = context.Request.Headers["X-BuildDate"];
            if (context != null && !string.IsNullOrEmpty(context.Request.Headers["X-BuildHash"])) AgentBuildHash = context.Request.Headers["X-BuildHash"];
            if (context != null && !string.IsNullOrEmpty(context.Request.Headers["X-OperatingSystem"])) AgentOperatingSystem = context.Request.Headers["X-OperatingSystem"];
            if (context != null && !string.IsNullOrEmpty(context.Request.Headers["X-OperatingSystemVersion"])) AgentOperatingSystemVersion = context.Request.Headers["X-OperatingSystemVersion"];
            if (context != null && !string.IsNullOrEmpty(context.Request.Headers["X-MachineName"])) AgentMachineName = context.Request.Headers["X-MachineName"];
            if (context != null && !string.IsNullOrEmpty(context.Request.Headers["X-LocalTimeOffset"])) AgentTimeOffSet = context.Request.Headers["X-LocalTimeOffset"];

            // The API's build date, hash and version come from Build rather than from the request,
            // so every entry written by the same running build carries the same three values.
            APIBuildDate = Build.Date;
            APIGitHash = Build.Hash;
            APIVersion = Build.Version;
        }

        /// <summary>
        /// Converts a viewmodel and translates it into a model object
        /// </summary>
        /// <param name="requestLogView">The viewmodel that represents a request log entry</param>
        /// <returns>The requestlog entry object translated from the viewmodel</returns>
        public static implicit operator RequestLog(RequestLogViewModel requestLogView)
        {
            // Every property is copied one to one, with RequestLogId becoming ID. Properties the
            // context constructor never sets, such as Server, Browser, Form, UserHostAddress and
            // IsAuthenticated, arrive in the model as null or false.
            RequestLog requestLog = new RequestLog();

            requestLog.ID = requestLogView.RequestLogId;
            requestLog.RequestTS = requestLogView.RequestTS;
            requestLog.ResponseTS = requestLogView.ResponseTS;
            requestLog.RequestGUID = requestLogView.RequestGUID;
            requestLog.ElapsedTimeMS = requestLogView.ElapsedTimeMS;
            requestLog.ResponseStatusCode = requestLogView.ResponseStatusCode;
            requestLog.ResponseStatusDescription = requestLogView.ResponseStatusDescription;
            requestLog.AuditName = requestLogView.AuditName;
            requestLog.Server = requestLogView.Server;
            requestLog.Site = requestLogView.Site;
            requestLog.ApplicationPath = requestLogView.ApplicationPath;
            requestLog.HttpMethod = requestLogView.HttpMethod;
            requestLog.Path = requestLogView.Path;
            requestLog.PathInfo = requestLogView.PathInfo;
            requestLog.PhysicalPath = requestLogView.PhysicalPath;
            requestLog.RawUrl = requestLogView.RawUrl;
            requestLog.Url = requestLogView.Url;
            requestLog.UserAgent = requestLogView.UserAgent;
            requestLog.ContentLength = requestLogView.ContentLength;
            requestLog.ContentType = requestLogView.ContentType;
            requestLog.ContentEncoding = requestLogView.ContentEncoding;
            requestLog.QueryString = requestLogView.QueryString;
            requestLog.RequestBody = requestLogView.RequestBody;
            requestLog.Browser = requestLogView.Browser;
            requestLog.Headers = requestLogView.Headers;
            requestLog.Cookies = requestLogView.Cookies;
            requestLog.Form = requestLogView.Form;
            requestLog.Items = requestLogView.Items;
            requestLog.Params = requestLogView.Params;
            requestLog.IsAuthenticated = requestLogView.IsAuthenticated;
            requestLog.IsSecureConnection = requestLogView.IsSecureConnection;
            requestLog.ServerVariables = requestLogView.ServerVariables;
            requestLog.UrlReferrer = requestLogView.UrlReferrer;
            requestLog.UserHostAddress = requestLogView.UserHostAddress;
            requestLog.UserHostName = requestLogView.UserHostName;
            requestLog.UserLanguages = requestLogView.UserLanguages;
            requestLog.LUB = requestLogView.LUB;
            requestLog.AgentOperatingSystem = requestLogView.AgentOperatingSystem;
            requestLog.AgentBuildHash = requestLogView.AgentBuildHash;
            requestLog.AgentBuildDate = requestLogView.AgentBuildDate;
            requestLog.AgentOperatingSystemVersion = requestLogView.AgentOperatingSystemVersion;
            requestLog.AgentMachineName = requestLogView.AgentMachineName;
            requestLog.AgentTimeOffSet = requestLogView.AgentTimeOffSet;
            requestLog.AgentVersion = requestLogView.AgentVersion;
            requestLog.APIGitHash = requestLogView.APIGitHash;
            requestLog.APIVersion = requestLogView.APIVersion;
            requestLog.APIBuildDate = requestLogView.APIBuildDate;

            return requestLog;
        }

        /// <summary>
        /// Returns null, not an empty string, for a null or empty collection. Otherwise each key
        /// adds one formatted line; fields a=1 and b=2 give {"a": "1"} and {"b": "2"} on separate
        /// lines.
        /// </summary>
        private static string CollectionToString( IFormCollection collection )
        {
            if ( collection == null || collection.Count == 0 )
                return null;

            string str = string.Empty;
            // Entries are appended by repeated concatenation in the order the collection
            // enumerates its keys.
            foreach ( string k in collection.Keys )
            {
                str += string.Format(LOG_COLLECTION_FORMAT, k, collection[k]);
            }
            return str;
        }

        private static string CollectionToString( IDictionary<object, object> dictionary )
        {
            // Handles HttpContext.Items, whose keys can be any object; a null or empty dictionary
            // gives null.
            if ( dictionary == null || dictionary.Count == 0 )
                return null;

            string str = string.Empty;
            foreach ( object k in dictionary.Keys )
            {
                // Only entries with string keys are written, and items stored under any other key
                // type are skipped. The value is looked up again by the same string and formatted
                // with its ToString, so a DateTime item is written in the current culture's date
                // format.
                if ( k.GetType().Equals( typeof( string ) ) )
                {
                    str += string.Format(LOG_COLLECTION_FORMAT, k, dictionary[k.ToString()]);
                }
            }
            return str;
        }

        private static string CollectionToString( IHeaderDictionary dictionary )
        {
            // Header values are StringValues, which string.Format renders with several values
            // joined by commas; no headers gives null.
            if ( dictionary == null || dictionary.Count == 0 )
                return null;

            string str = string.Empty;
            foreach ( object k in dictionary.Keys )
            {
                // Header names are strings, so every header passes this check and is written;
                // credential headers are written with a placeholder in place of their value.
                if ( k.GetType().Equals( typeof( string ) ) )
                {
                    str += string.Format(LOG_COLLECTION_FORMAT, k, IsCredentialHeader( k.ToString() ) ? "[redacted]" : dictionary[k.ToString()].ToString());
                }
            }
            return str;
        }

        private static bool IsCredentialHeader( string name )
        {
            return string.Equals( name, "Authorization", StringComparison.OrdinalIgnoreCase )
                || string.Equals( name, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase )
                || string.Equals( name, "Cookie", StringComparison.OrdinalIgnoreCase )
                || string.Equals( name, "X-Auth-Token", StringComparison.OrdinalIgnoreCase );
        }

        private static string CollectionToString( IRequestCookieCollection cookies )
        {
            // Cookies follow the same rule: null when none were sent, otherwise one line per
            // cookie name.
            if ( cookies == null || cookies.Count == 0 )
                return null;

            string str = string.Empty;
            foreach ( object k in cookies.Keys )
            {
                if ( k.GetType().Equals( typeof( string ) ) )
                {
                    // Cookie names are written as sent, while each value is replaced by a
                    // placeholder.
                    str += string.Format(LOG_COLLECTION_FORMAT, k, "[redacted]");
                }
            }
            return str;
        }
    }
}
