/*
 * Wraps one HTTP call in two phases. CreateRequest builds and configures the HttpWebRequest from
 * the URI, verb and custom headers. MakeRequest then sends RequestBody and returns the response
 * body as text or deserialized JSON. The status code and error body are stored on the instance so
 * callers can inspect them after a call. HTTP errors surface as exceptions, wrapped in
 * DorrevioException by default.
 */
using log4net;
using Newtonsoft.Json;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Security;

namespace Dorrevio.Net.ExternalAPIs
{
    /// <summary>
    /// Class to make rest api calls
    /// </summary>
    public class ServiceRequest
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ServiceRequest));

        private Uri ServiceUri { get; set; }
        private HttpVerbs RequestVerb { get; set; }
        public NameValueCollection HttpCustomHeaders { get; private set; }
        public string RequestBody { get; set; }
        public HttpWebRequest WebRequest { get; private set; }
        public HttpStatusCode HttpStatusCode { get; private set; }
        public string ErrorResponseBody { get; set; }
        public bool IgnoreSSLCertificateErrors { get; set; } = false;
        /// <summary>
        /// In milliseconds (120 seconds). It is copied into the request by CreateRequest, so it
        /// must be set before that call.
        /// </summary>
        public int Timeout = 120000;

        public ServiceRequest(Uri uri, HttpVerbs verb, NameValueCollection headers = null)
        {
            ServiceUri = uri;
            RequestVerb = verb;
            // A null argument becomes an empty collection, so derived classes can add headers
            // without a null check.
            HttpCustomHeaders = headers ?? new NameValueCollection();
        }

        public virtual void CreateRequest(object viewModel = null)
        {
            using (new ScopeLog())
            {
                string jsonUrl = ServiceUri.AbsoluteUri;
                // The body is reset on every CreateRequest, so callers that send a raw body must
                // set RequestBody afterward.
                RequestBody = string.Empty;
                if (viewModel != null)
                {
                    // serialize any body data into JSON
                    RequestBody = JsonConvert.SerializeObject(viewModel, Formatting.Indented);
                    if (RequestVerb == HttpVerbs.GET || RequestVerb == HttpVerbs.DELETE)
                    {
                        // If this is a GET or a DELETE, we pass our JSON body in the query string
                        string query = ServiceUri.Query;
                        jsonUrl += !string.IsNullOrEmpty(query) ? query : "?";
                        jsonUrl += RequestBody;
                    }
                }

                // This is a process-wide setting, so it affects every request made through
                // ServicePointManager afterward.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                       | SecurityProtocolType.Tls11
                                                       | SecurityProtocolType.Tls12;
                HttpWebRequest request = System.Net.WebRequest.Create(jsonUrl) as HttpWebRequest;

                request.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                {
                    // The flag is read when validation runs rather than when the callback is
                    // created, so later changes to IgnoreSSLCertificateErrors still apply.
                    return errors == SslPolicyErrors.None || IgnoreSSLCertificateErrors;
                };

                request.UserAgent = WebsiteSettingManager.Get(WEBSITE_SETTING.USER_AGENT);
                request.KeepAlive = false;
                request.AllowWriteStreamBuffering = false;
                request.SendChunked = false;
                request.ContentLength = 0;
                request.Timeout = Timeout;
                request.ContentType = "application/json; charset=utf-8";
                request.Method = RequestVerb.ToString();
                // Headers are copied at this point, so later changes to HttpCustomHeaders do not
                // reach this request.
                request.Headers.Add(HttpCustomHeaders);

                WebRequest = request;
            }
        }

        public T MakeRequest<T>(bool wrap_errors = true)
        {
            using (new ScopeLog())
            {
                // HTTP errors are raised here, before any deserialization.
                var resp_body = MakeRequest(wrap_errors);
                var settings = new JsonSerializerSettings();
                settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

                try
                {
                    // A null deserialization result becomes default(T).
                    return JsonConvert.DeserializeObject<T>(resp_body, settings) ?? default(T);
                }
                catch (Exception e) when (wrap_errors)
                {
                    // Only the start of the body goes into the message. With wrap_errors false,
                    // the filter does not match and the original exception propagates.
                    string first_bit = resp_body.Truncate(100);
                    throw new DorrevioException($"Error deserializing response starting with [{first_bit}...]", e);
                }
            }
        }

        public string MakeRequest(bool wrap_errors = true)
        {
            using (new ScopeLog())
            {
                // Without CreateRequest there is no request to send.
                if (WebRequest == null)
                {
                    throw new InvalidOperationException("Must call CreateRequest before MakeRequest");
                }

                try
                {
                    using (var resp = (WebRequest.Send(RequestBody) as HttpWebResponse))
                    {
                        // The status is stored so callers can check it after the body is returned.
                        HttpStatusCode = resp!.StatusCode;
                        return resp.Body();
                    }
                }
                catch (WebException e) // exception is populated only if http error code is returned. If status is success, it is not populated.
                {
                    log.Debug(e.Summary());
                    var err_resp = e.Response as HttpWebResponse;
                    // With no response, such as after a timeout, the status becomes 0 and
                    // ErrorResponseBody becomes null. Both are set before the exception leaves.
                    HttpStatusCode = err_resp?.StatusCode ?? 0;
                    ErrorResponseBody = err_resp?.Body();
                    // The wrapped exception keeps the WebException as its inner exception, while a
                    // bare throw rethrows the original with its stack trace.
                    if (wrap_errors)
                    {
                        throw new DorrevioException(e.Message, e);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Another name for MakeRequest that returns the raw body text.
        /// </summary>
        public string GetResponseBody(bool wrap_errors = true) => MakeRequest(wrap_errors);
    }
}
