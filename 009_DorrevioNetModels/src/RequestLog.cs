using System;
using YamlDotNet.Serialization;

namespace Dorrevio.Net.Models
{
    /// <summary>
    /// Holds the details of one HTTP request and its response for logging.
    /// </summary>
    [Serializable()]
    public class RequestLog : BaseModel
    {
        #region RequestGUID
        private string requestGUID;
        /// <summary>
        /// Gets or sets the request GUID.
        /// </summary>
        public string RequestGUID
        {
            get { return this.requestGUID; }
            set { this.requestGUID = value; }
        }
        #endregion

        #region Path
        private string path;
        /// <summary>
        /// Gets or sets the request path.
        /// </summary>
        public string Path
        {
            get { return this.path; }
            set { this.path = value; }
        }
        #endregion
        
        #region XClusterClientIP
        private string xClusterClientIP;
        /// <summary>
        /// Gets or sets the X-Cluster-Client-IP value.
        /// </summary>
        public string XClusterClientIP
        {
            get { return this.xClusterClientIP; }
            set { this.xClusterClientIP = value; }
        }
        #endregion

        #region Headers
        private string headers;
        /// <summary>
        /// Gets or sets the http headers.
        /// </summary>
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.Literal)]
        public string Headers
        {
            get { return this.headers; }
            set { this.headers = value; }
        }
        #endregion

        #region RequestBody
        private string requestBody;
        /// <summary>
        /// Gets or sets the request body.
        /// </summary>
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.Literal)]
        public string RequestBody
        {
            get { return this.requestBody; }
            set { this.requestBody = value; }
        }
        #endregion

        #region Cookies
        private string cookies;
        /// <summary>
        /// Gets or sets the cookies.
        /// </summary>
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.Literal)]
        public string Cookies
        {
            get { return this.cookies; }
            set { this.cookies = value; }
        }
        #endregion

        #region Items
        private string items;
        /// <summary>
        /// Gets or sets the request items.
        /// </summary>
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.Literal)]
        public string Items
        {
            get { return this.items; }
            set { this.items = value; }
        }
        #endregion

        #region RequestTS
        private DateTime requestTS;
        /// <summary>
        /// Gets or sets the request time stamp.
        /// </summary>
        public DateTime RequestTS
        {
            get { return this.requestTS; }
            set { this.requestTS = value; }
        }
        #endregion

        #region ResponseTS
        private DateTime responseTS;
        /// <summary>
        /// Gets or sets the response time stamp.
        /// </summary>
        public DateTime ResponseTS
        {
            get { return this.responseTS; }
            set { this.responseTS = value; }
        }
        #endregion

        #region ElapsedTimeMS
        /// <summary>
        /// Stored apart from RequestTS and ResponseTS; the code here does not check that it matches
        /// their difference.
        /// </summary>
        private double elapsedTimeMS;
        /// <summary>
        /// Gets or sets the elapsed time in milliseconds.
        /// </summary>
        public double ElapsedTimeMS
        {
            get { return this.elapsedTimeMS; }
            set { this.elapsedTimeMS = value; }
        }
        #endregion

        #region ResponseStatusCode
        private int responseStatusCode;
        /// <summary>
        /// Gets or sets the response status code.
        /// </summary>
        public int ResponseStatusCode
        {
            get { return this.responseStatusCode; }
            set { this.responseStatusCode = value; }
        }
        #endregion

        #region ResponseStatusDescription
        private string responseStatusDescription;
        /// <summary>
        /// Gets or sets the response status description.
        /// </summary>
        public string ResponseStatusDescription
        {
            get { return this.responseStatusDescription; }
            set { this.responseStatusDescription = value; }
        }
        #endregion

        #region CloudAccountId
        private string cloudAccountId;
        /// <summary>
        /// Gets or sets the Cloud Files account Id.
        /// </summary>
        public string CloudAccountId
        {
            get { return this.cloudAccountId; }
            set { this.cloudAccountId = value; }
        }
        #endregion

        #region CloudUserName
        private string cloudUserName;
        /// <summary>
        /// Gets or sets the Cloud Files user name.
        /// </summary>
        public string CloudUserName
        {
            get { return this.cloudUserName; }
            set { this.cloudUserName = value; }
        }
        #endregion


        /// <summary>
        /// Gets or sets application specific user name.
        /// </summary>
        public string AuditName { get; set; }
        
        /// <summary>
        /// Gets or sets the server.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the site.
        /// </summary>
        public string Site { get; set; }

        /// <summary>
        /// Gets or sets the application path.
        /// </summary>
        public string ApplicationPath { get; set; }

        /// <summary>
        /// Gets or sets the Http method.
        /// </summary>
        public string HttpMethod { get; set; }

        /// <summary>
        /// Gets or sets the path info.
        /// </summary>
        public string PathInfo { get; set; }

        /// <summary>
        /// Gets or sets the physical path.
        /// </summary>
        public string PhysicalPath { get; set; }

        /// <summary>
        /// Gets or sets the raw url.
        /// </summary>
        public string RawUrl { get; set; }

        /// <summary>
        /// Gets or sets the url.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the user agent.
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// Gets or sets  the content length.
        /// </summary>
        public int? ContentLength { get; set; }

        /// <summary>
        /// Gets or sets the content type.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Gets or sets the content encoding.
        /// </summary>
        public string ContentEncoding { get; set; }

        /// <summary>
        /// Gets or sets the query string.
        /// </summary>
        public string QueryString { get; set; }

        /// <summary>
        /// Gets or sets the browser.
        /// </summary>
        public string Browser { get; set; }

        /// <summary>
        /// Gets or sets the form.
        /// </summary>
        public string Form { get; set; }

        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        public string Params { get; set; }

        /// <summary>
        /// Gets or sets the authentication value.
        /// </summary>
        public bool IsAuthenticated { get; set; }
        
        /// <summary>
        /// Gets or sets whether the conneciton is secure.
        /// </summary>
        public bool IsSecureConnection { get; set; }

        /// <summary>
        /// Gets or sets the server variables.
        /// </summary>
        public string ServerVariables { get; set; }

        /// <summary>
        /// Gets or sets the url referrer.
        /// </summary>
        public string UrlReferrer { get; set; }

        /// <summary>
        /// Gets or sets the user host address.
        /// </summary>
        public string UserHostAddress { get; set; }

        /// <summary>
        /// Gets or sets the user host name.
        /// </summary>
        public string UserHostName { get; set; }

        /// <summary>
        /// Gets or sets the user languages.
        /// </summary>
        public string UserLanguages { get; set; }

        /// <summary>
        /// Gets or sets the user domain username id.
        /// </summary>
        public int DomainUsernameId { get; set; }

        /// <summary>
        /// Gets the message which is the same value as the url.
        /// </summary>
        public string Message
        {
            // Message, Type, Method and Status are read-only views that mirror other members for
            // consumers that expect these names.
            get { return Url; }
        }

        /// <summary>
        /// Gets the type which is always "Request".
        /// </summary>
        public string Type
        {
            get { return "Request"; }
        }
        /// <summary>
        /// Gets the method which is the same as the http method.
        /// </summary>
        public string Method
        {
            get { return HttpMethod; }
        }

        /// <summary>
        /// Gets the status which is the response status code.
        /// </summary>
        public string Status
        {
            // The number is returned as text, e.g. 404 gives "404"; it is "0" when no code was
            // set.
            get { return ResponseStatusCode.ToString(); }
        }


        #region Agent Details
        /// <summary>
        /// Gets or sets the agent operating system.
        /// </summary>
        public string AgentOperatingSystem { get; set; }

        /// <summary>
        /// Gets or sets the agent operating system version.
        /// </summary>
        public string AgentOperatingSystemVersion { get; set; }

        /// <summary>
        /// Gets or sets the agent build hash.
        /// </summary>
        public string AgentBuildHash { get; set; }

        /// <summary>
        /// Gets or sets the agent build date.
        /// </summary>
        public string AgentBuildDate { get; set; }

        /// <summary>
        /// Gets or sets the agent version.
        /// </summary>
        public string AgentVersion { get; set; }

        /// <summary>
        /// Gets or sets the agent machine name.
        /// </summary>
        public string AgentMachineName { get; set; }
                
        /// <summary>
        /// Gets or sets the agent time offset.  Used for CloudUsage during live conversion.
        /// </summary>
        public string AgentTimeOffSet { get; set; }
        #endregion

        #region API Details
        /// <summary>
        /// Gets or sets the api build date.
        /// </summary>
        public string APIBuildDate { get; set; }

        /// <summary>
        /// Gets or sets the api git hash.
        /// </summary>
        public string APIGitHash { get; set; }
        
        /// <summary>
        /// Gets or sets the api version.
        /// </summary>
        public string APIVersion { get; set; }
        #endregion
        /// <summary>
        /// Overriden to string method.
        /// </summary>
        public override string ToString()
        {
            // For example Path "/api/x" with GUID "g1" gives "request:/api/x:g1". A null part
            // leaves an empty segment.
            return "request:" + Path + ":" + RequestGUID;
        }
    }
}
