using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Linq;
using System.Text;
using System.IO;
using log4net;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;


namespace Dorrevio.Net.ExternalAPIs.Gallerel
{
    public class AtomHopperResponse
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AtomHopperResponse));
        public int BillingQueueId = 0;
        public string BillingEventId;
        public int HttpResponseCode = 0;
        public string HttpResponseMessage;
        public DateTime TimeStamp;

        public bool Succeeded
        {
            get
            {
                if (this.HttpResponseCode == 201) return true;
                else return false;
            }
        }
    }

    public class BillingEventVM
    {
        public int BillingQueueId { get; set; }
        public string BillingEventId { get; set; }
        public string BillingEventMessage { get; set; }
        public int DomainUsernameId { get; set; }
        public string ServerDatacenter { get; set; }
    }

    public static class AtomHopper
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AtomHopper));
        private const int MaxRetries = 5;
        private static readonly int[] RetryDelaysMs = { 1000, 2000, 5000, 10000, 30000 };

        /// <summary>
        /// Controls whether tokens are logged as clear text or redacted with a non-reversible SHA-256 hash.
        /// SECURITY WARNING: Setting to true exposes authentication tokens in log files!
        /// Only use for development/debugging.
        /// </summary>
        public static bool LogTokensClearText { get; set; } = false;

        public static AtomHopperResponse PostEvent(BillingEventVM billingEvent, ref string adminAuthToken)
        {
            using (new ScopeLog())
            {
                var response = new AtomHopperResponse();
                response.BillingEventId = billingEvent.BillingEventId;
                response.BillingQueueId = billingEvent.BillingQueueId;

                Uri uri = GetAtomHopperUri(billingEvent.ServerDatacenter);
                log.Debug($"Hitting Atom Hopper service endpoint : {uri}");

                for (int attempt = 0; attempt <= MaxRetries; attempt++)
                {
                    // Apply backoff delay (attempts 1-5 only).
                    if (attempt > 0)
                    {
                        int delayMs = RetryDelaysMs[attempt - 1];
                        log.Info($"Retry {attempt}/{MaxRetries} for billing event {billingEvent.BillingEventId} after {delayMs}ms delay");
                        System.Threading.Thread.Sleep(delayMs);
                    }

                    var serviceRequest = new ServiceRequest(uri, HttpVerbs.POST);
                    serviceRequest.CreateRequest();
                    serviceRequest.WebRequest.ContentType = "application/atom+xml";
                    serviceRequest.RequestBody = billingEvent.BillingEventMessage;
                    serviceRequest.WebRequest.Headers.Add("X-Auth-Token: " + adminAuthToken);
                    LogRequest(billingEvent.BillingEventId, serviceRequest);

                    try
                    {
                        response.HttpResponseMessage = serviceRequest.GetResponseBody();
                        response.HttpResponseCode = (int)serviceRequest.HttpStatusCode;
                        LogResponse(billingEvent.BillingEventId, serviceRequest);
                        return response;
                    }
                    catch (DorrevioException re) when (re.InnerException is WebException we)
                    {
                        LogResponse(billingEvent.BillingEventId, serviceRequest);

                        // Check for transient errors that warrant retry
                        if (IsTransientError(we))
                        {
                            log.Warn($"Transient error for billing event {billingEvent.BillingEventId}: {we.Status} - {we.Message}");
                            if (attempt < MaxRetries) continue;  // Retry
                        }

                        // Handle 401 Unauthorized - refresh token
                        if (we.Status == WebExceptionStatus.ProtocolError)
                        {
                            var httpResponse = we.Response as HttpWebResponse;
                            if (httpResponse?.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                log.Warn($"401 Unauthorized for billing event {billingEvent.BillingEventId}, refreshing token");
                                adminAuthToken = PrivateCloudAuth_v2_0.GetAdminAuthToken(true);
                                if (attempt < MaxRetries) continue;  // Retry with new token
                            }

                            if (httpResponse != null)
                            {
                                response.HttpResponseCode = (int)httpResponse.StatusCode;
                                response.HttpResponseMessage = serviceRequest.ErrorResponseBody ?? we.Message;
                            }
                            else
                            {
                                // Protocol error but no response
                                response.HttpResponseCode = 0;
                                response.HttpResponseMessage = we.Message;
                            }
                        }
                        else
                        {
                            // Transport error
                            response.HttpResponseCode = 0;
                            response.HttpResponseMessage = we.Message;
                        }

                        DorrevioException.LogException("Error while posting atom hopper event ", "PostEvent", ERROR_CODE.ATOM_HOPPER_CLIENT, ERROR_SEVERITY.ERROR, we);
                        return response;
                    }
                    catch (Exception e)
                    {
                        LogResponse(billingEvent.BillingEventId, serviceRequest);
                        response.HttpResponseCode = (int)serviceRequest.HttpStatusCode;

                        if (response.HttpResponseCode != 0)
                        {
                            // HTTP error - parse error body
                            response.HttpResponseMessage = ParseErrorMessage(serviceRequest.ErrorResponseBody);
                        }
                        else
                        {
                            // Transport error
                            response.HttpResponseMessage = e.Message;
                        }

                        DorrevioException.LogException("Error while posting atom hopper event ", "PostEvent", ERROR_CODE.UNCLASSIFIED, ERROR_SEVERITY.ERROR, e);
                        return response;
                    }
                }

                // Should not reach here, but return last response if we do
                return response;
            }
        }

        /// <summary>
        /// Determines if a WebException represents a transient error that should be retried.
        /// </summary>
        private static bool IsTransientError(WebException ex)
        {
            switch (ex.Status)
            {
                // Transport/network errors - retry
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.Timeout:
                    return true;

                case WebExceptionStatus.ProtocolError:
                    // HTTP 5xx server errors - retry; 4xx client errors - don't retry
                    var httpResponse = ex.Response as HttpWebResponse;
                    if (httpResponse != null)
                    {
                        int statusCode = (int)httpResponse.StatusCode;
                        return statusCode >= 500 && statusCode < 600;
                    }
                    return false;

                // Transient but not typically seen for HTTP POST
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.RequestCanceled:
                    return false;

                default:
                    return false;
            }
        }

        public static Uri GetAtomHopperUri(string datacenter)
        {
            return DorrevioUtil.SplitUri(datacenter, AppSetting.Settings[WEBSITE_SETTING.ATOM_HOPPER_INTERNAL_URL.ToString()]);
        }
		
        	
        /// <summary>
        /// Logs HTTP request details for debugging. Only logs when Debug level is enabled.
        /// </summary>
        private static void LogRequest(string billingEventId, ServiceRequest req)
        {
            if (!log.IsDebugEnabled) return;

            // Build header string with token masking
            var headers = new List<string>();
            headers.Add("Content-Type: " + req.WebRequest.ContentType);
            foreach (string key in req.WebRequest.Headers.AllKeys)
            {
                string value = req.WebRequest.Headers[key];
                // Mask authentication tokens to prevent exposure in logs
                if (key.Equals("X-Auth-Token", StringComparison.OrdinalIgnoreCase))
                {
                    value = MaskToken(value);
                }
                headers.Add(key + ": " + value);
            }

            // Record when this token expires for correlation with 401 errors
            string tokenExpires = PrivateCloudAuth_v2_0.AdminAuthTokenExpires.HasValue
                ? PrivateCloudAuth_v2_0.AdminAuthTokenExpires.Value.ToString("O")
                : "unknown";

            log.Debug($"AtomHopper Request [{billingEventId}] {req.WebRequest.Method} {req.WebRequest.RequestUri} | TokenExpires: {tokenExpires} | Headers: {string.Join("; ", headers)}");
            log.Debug("AtomHopper Payload [" + billingEventId + "] " + req.RequestBody);
        }

        /// <summary>
        /// Logs HTTP response details for debugging. Only logs when Debug level is enabled.
        /// </summary>
        private static void LogResponse(string billingEventId, ServiceRequest req)
        {
            if (!log.IsDebugEnabled) return;

            // Build response headers string
            var headers = new List<string>();
            if (req.ResponseHeaders != null)
            {
                foreach (string key in req.ResponseHeaders.AllKeys)
                {
                    headers.Add(key + ": " + req.ResponseHeaders[key]);
                }
            }
            string headersStr = headers.Count > 0 ? string.Join("; ", headers) : "(none)";

            log.Debug($"AtomHopper Response [{billingEventId}] {(int)req.HttpStatusCode} {req.HttpStatusCode} | Headers: {headersStr}");
            string bodyForLog = !string.IsNullOrEmpty(req.ResponseBody) ? req.ResponseBody : "(empty)";
            log.Debug("AtomHopper Response Body [" + billingEventId + "] " + bodyForLog);
        }

        /// <summary>
        /// Masks a token for safe logging. Shows only the first 8 characters of a SHA-256 hash.
        /// This allows token comparison in logs without exposing the actual token value.
        /// </summary>
        /// <param name="token">The token to mask.</param>
        /// <returns>Masked token in format [sha256:XXXXXXXX...] or original token if LogTokensClearText is true.</returns>
        private static string MaskToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return "[empty]";
            if (LogTokensClearText) return token;  // DEBUG ONLY - security bypass

            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(token));
                string hashHex = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                // Show first 8 hex characters (32 bits) - enough for token "fingerprinting" without exposure
                return $"[sha256:{hashHex.Substring(0, 8)}...]";
            }
        }

        /// <summary>
        /// Parses error message from Atom Hopper XML error response.
        /// </summary>
        private static string ParseErrorMessage(string errorResponseBody)
        {
            if (string.IsNullOrWhiteSpace(errorResponseBody))
                return "RCBU: Empty error response body.";

            try
            {
                XElement doc = XElement.Load(new StringReader(errorResponseBody));
                XElement msgNode = doc.Element(doc.GetDefaultNamespace() + "message");
                return msgNode != null ? msgNode.Value : null;
            }
            catch
            {
                return "RCBU: Unable to parse error response body XML.";
            }
        }
    }
}
