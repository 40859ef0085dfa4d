/*
 * Wraps one HttpWebRequest round trip: the constructor stores the target, CreateRequest builds a
 * configured request from the custom headers and an optional JSON model, and MakeRequest sends
 * RequestBody and records status, headers and body. Calls must follow that order, and MakeRequest
 * throws if CreateRequest was skipped. Results live on the instance, so a caller reads
 * HttpStatusCode or ErrorResponseBody after the call returns or throws. Subclasses override
 * CreateRequest to add headers before the base build.
 */
using System;
using System.Collections.Specialized;
using System.Linq.Expressions;
using System.Net;
using System.Threading;
using log4net;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Dorrevio.Net.ExternalAPIs
{
    public class ServiceRequest
    {
        private Uri ServiceUri { get; set; }
        private HttpVerbs RequestVerb { get; set; }
        public NameValueCollection HttpCustomHeaders { get; private set; }
        public string RequestBody { get; set; }
        public HttpWebRequest WebRequest { get; private set; }
        public HttpStatusCode HttpStatusCode { get; private set; }
        public string ErrorResponseBody { get; set; }
        public WebHeaderCollection ResponseHeaders { get; private set; }
        public string ResponseBody { get; private set; }
        /// <summary>
        /// The validation callback reads this property when the certificate is checked, so setting
        /// it after CreateRequest still takes effect.
        /// </summary>
        public bool IgnoreSSLCertificateErrors { get; set; } = false;
        /// <summary>
        /// The timeout is in milliseconds (120000 is two minutes) and is copied when CreateRequest
        /// runs, so change it before that call.
        /// </summary>
        public int Timeout = 120000;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ServiceRequest));

        public ServiceRequest(Uri uri, HttpVerbs verb, NameValueCollection headers = null)
        {
            ServiceUri = uri;
            RequestVerb = verb;
            // A caller's collection is used as-is, so headers added to it before CreateRequest are
            // sent.
            HttpCustomHeaders = headers ?? new NameValueCollection();
        }

        public virtual void CreateRequest(object viewModel=null)
        {
            using (new ScopeLog())
            {
                string reqUri = ServiceUri.AbsoluteUri;

                // The body is reset on every build, so any RequestBody a caller wants sent must be
                // assigned after CreateRequest.
                RequestBody = string.Empty;

                if (viewModel != null)
                {
                    RequestBody = JsonConvert.SerializeObject(viewModel, Newtonsoft.Json.Formatting.Indented);
                    // For GET and DELETE the serialized model is appended to the URI. With no
                    // existing query, "?" is added first. GET then clears the body, while DELETE
                    // also keeps it as the body.
                    if (this.RequestVerb == HttpVerbs.GET || this.RequestVerb == HttpVerbs.DELETE)
                    {
                        string query = ServiceUri.Query;
                        reqUri += (String.IsNullOrEmpty(query) ? @"?" : query);
                        reqUri += this.RequestBody;
                        if (this.RequestVerb == HttpVerbs.GET)
                            RequestBody = string.Empty;
                    }
                }

                // This should enable TLS 1.2 for the calls
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                                       SecurityProtocolType.Tls12;


                this.WebRequest = System.Net.WebRequest.Create(reqUri) as HttpWebRequest;
                // A certificate is accepted when it has no policy errors, or otherwise only when
                // IgnoreSSLCertificateErrors is true.
                this.WebRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                    (sender, certificate, chain, errors) => errors == SslPolicyErrors.None || IgnoreSSLCertificateErrors
                );
                this.WebRequest.UserAgent = WebsiteSettingManager.Get(WEBSITE_SETTING.USER_AGENT);
                this.WebRequest.KeepAlive = false;
                this.WebRequest.AllowWriteStreamBuffering = false;
                this.WebRequest.SendChunked = false;
                this.WebRequest.ContentLength = 0;
                this.WebRequest.Timeout = this.Timeout;
                this.WebRequest.ContentType = "application/json; charset=utf-8";
                this.WebRequest.Method = this.RequestVerb.ToString();
                // The headers are copied at this point; later edits to HttpCustomHeaders do not
                // reach this WebRequest.
                this.WebRequest.Headers.Add(this.HttpCustomHeaders);

            }
        }

        public T MakeRequest<T>(bool wrap_errors = true)
        {
            using (new ScopeLog())
            {
                //consume the body and fire off the request here...
                string responseBody = this.MakeRequest(wrap_errors);

                JsonSerializerSettings js = new JsonSerializerSettings {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };

                try
                {
                    // A JSON null or empty body yields default(T).
                    return JsonConvert.DeserializeObject<T>(responseBody, js) ?? default(T);
                }
                catch (Exception e) when (wrap_errors)
                {
                    // Only deserialization failures are wrapped here, with the first 100
                    // characters of the body for context. Transport errors from the inner call
                    // propagate unchanged.
                    string truncated = responseBody.Truncate(100);
                    string message = $"Error deserializing response starting with [{ truncated }...]";
                    throw new DorrevioException(message, e);
                }
            }
        }

        /// <see cref="https://msdn.microsoft.com/en-us/library/system.net.httpwebrequest(v=vs.110).aspx"/>
        public string MakeRequest(bool wrap_errors = true)
        {
            using (new ScopeLog())
            {
                // The untyped MakeRequest needs a WebRequest built by CreateRequest.
                if (this.WebRequest == null)
                    throw new System.InvalidOperationException("Must call CreateRequest before MakeRequest");

                try
                {
                    using (var response = this.WebRequest.Send(this.RequestBody))
                    {
                        this.HttpStatusCode = response.StatusCode;
                        this.ResponseHeaders = response.Headers;
                        // The body is stored on the instance before it is returned, so loggers
                        // such as AtomHopper can read it later.
                        this.ResponseBody = response.Body();
                        return this.ResponseBody;
                    }
                }
                catch (WebException e)
                {
                    log.Debug(e.Summary());
                    var response = e.Response as HttpWebResponse;
                    // The status is 0 when no HTTP response exists, for example after a DNS or
                    // connect failure. The body and headers are then null.
                    this.HttpStatusCode = (HttpStatusCode)(response?.StatusCode ?? 0);
                    this.ResponseHeaders = response?.Headers;
                    this.ErrorResponseBody = response?.Body();
                    // The error body is mirrored into ResponseBody so that code reading
                    // ResponseBody sees the server's error text.
                    this.ResponseBody = this.ErrorResponseBody;

                    if (wrap_errors)
                        throw new DorrevioException(e.Message, e);
                    // With wrap_errors false, the original WebException is rethrown with its stack
                    // intact.
                    throw;
                }
            }

        }

        public string GetResponseBody(bool wrap_errors = true)
        {
            return MakeRequest(wrap_errors);
        }
    }

}
