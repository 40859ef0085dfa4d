/*
 * Posts a stored billing event body to an Atom Hopper endpoint chosen by datacenter, and reports
 * the outcome as an AtomHopperResponse instead of throwing for HTTP failures. On a 401 it fetches
 * a new admin token and resends once. Other failures are logged and recorded as a status code and
 * message.
 */
using log4net;
using Newtonsoft.Json;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using System;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace Dorrevio.Net.ExternalAPIs.Gallerel
{
	/// <summary>
	/// Atom hopper response object
	/// </summary>
	public class AtomHopperResponse
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(AtomHopperResponse));

		public int BillingQueueId;
		public string BillingEventId;
		public int HttpResponseCode;
		public string HttpResponseMessage;
		public DateTime TimeStamp;

		/// <summary>
		/// Only 201 Created counts as success, so 200 or any other status reports false.
		/// </summary>
		public bool Succeeded
		{
			get
			{
				if (HttpResponseCode == (int)HttpStatusCode.Created)
					return true;

				return false;
			}
		}
	}

	/// <summary>
	/// Atom hopper view model
	/// </summary>
	public class BillingEventVM
	{
		public int BillingQueueId { get; set; }
		public string BillingEventId { get; set; }
		public string BillingEventMessage { get; set; }
		public int DomainUsernameId { get; set; }
		public string ServerDatacenter { get; set; }
	}

	/// <summary>
	/// Atom hopper internal server library
	/// </summary>
	public static class AtomHopper
	{
		static readonly ILog log = LogManager.GetLogger(typeof(AtomHopper));

		/// <summary>
		/// Posts Event to gateway w/ billing authentication
		/// </summary>
		public static AtomHopperResponse PostEvent(BillingEventVM billingEvent, string adminAuthToken)
		{
			using (new ScopeLog())
            {
                // The fields start at their defaults, so HttpResponseCode is 0 and Succeeded is
                // false until a status is recorded.
                var atomHopperResponse = new AtomHopperResponse(); // Init presumes fail first
                var atomHopperUri = GetAtomHopperUri(billingEvent.ServerDatacenter);
                log.Debug($"Hitting Atom Hopper service endpoint : {atomHopperUri}");
                var jsonBillingEvent = billingEvent.BillingEventMessage;
                var serviceRequest = new ServiceRequest(atomHopperUri, HttpVerbs.POST);
                // CreateRequest clears RequestBody and sets a JSON content type, so the content
                // type, body and token must all be applied after it.
                serviceRequest.CreateRequest(null);
                serviceRequest.WebRequest.ContentType = "application/atom+xml";
                serviceRequest.RequestBody = jsonBillingEvent;
                // The certificate callback set up in CreateRequest reads this flag when the
                // connection is validated, so setting it afterward still takes effect.
                serviceRequest.IgnoreSSLCertificateErrors = false;
                // Added straight to the HttpWebRequest because CreateRequest has already copied
                // HttpCustomHeaders into it.
                serviceRequest.WebRequest.Headers.Add($"X-Auth-Token: {adminAuthToken}");
                try
                {
                    atomHopperResponse.BillingEventId = billingEvent.BillingEventId;
                    atomHopperResponse.BillingQueueId = billingEvent.BillingQueueId;
                    // With default wrapping, an HTTP error surfaces as a DorrevioException rather
                    // than a WebException, and MakeRequest stores the status code before throwing.
                    atomHopperResponse.HttpResponseMessage =
                        serviceRequest.GetResponseBody();
                    atomHopperResponse.HttpResponseCode = (int)serviceRequest.HttpStatusCode;
                }
                catch (WebException e)
                {
                    string msgWithUUID = $"Exception :{e} caught";
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        // Restart - let's assume the misthap in Authorization is being caused because
                        // the admin auth token was revoked or if the atomhopper cluster 
                        // was restarted without the admin auth token being properly handled "
                        if (e.Response is HttpWebResponse resp && resp.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            log.Warn(msgWithUUID);
                            // Passes true to GetAdminAuthToken for the new token and resends once.
                            // An exception from this retry is not caught by the sibling handlers
                            // and leaves PostEvent.
                            string reauthenedAdminAuthToken = PrivateCloudAuth_v2_0.GetAdminAuthToken(true);
                            // Removing first matters, otherwise Add would attach the new token as
                            // a second value of the same header.
                            serviceRequest.WebRequest.Headers.Remove("X-Auth-Token");
                            serviceRequest.WebRequest.Headers.Add($"X-Auth-Token: {reauthenedAdminAuthToken}");
                            atomHopperResponse.HttpResponseMessage =
                                serviceRequest.GetResponseBody();
                            atomHopperResponse.HttpResponseCode = (int)serviceRequest.HttpStatusCode;
                        }
                        else
                        {
                            // Records the error status when a response exists. The message is the
                            // exception text, not the response body.
                            if (e.Response is HttpWebResponse errResp)
                                atomHopperResponse.HttpResponseCode = (int)errResp.StatusCode;
                            atomHopperResponse.HttpResponseMessage = e.Message;
                            DorrevioException.LogException("Error while posting atom hopper event ", "PostEvent", ERROR_CODE.ATOM_HOPPER_ERROR, ERROR_SEVERITY.INFO, e);
                        }
                    }
                    else
                    {
                        // Failures without an HTTP response, such as timeouts, leave the code at 0
                        // and the message null.
                        DorrevioException.LogException("Error while posting atom hopper event ", "PostEvent", ERROR_CODE.ATOM_HOPPER_ERROR, ERROR_SEVERITY.INFO, e);
                    }
                }
                catch (Exception ex)
                {
                    // Uses the status that MakeRequest stored before throwing; 0 means no response
                    // was received.
                    atomHopperResponse.HttpResponseCode = (int)serviceRequest.HttpStatusCode;
                    // Example: a 500 with an XML error body yields its message element text, while
                    // a code of 0 falls back to the exception message.
                    atomHopperResponse.HttpResponseMessage = atomHopperResponse.HttpResponseCode != 0 ?
                        ParseErrorMessage(serviceRequest.ErrorResponseBody) :
                        ex.Message;
                    DorrevioException.LogException("Error while posting atom hopper event ", "PostEvent", ERROR_CODE.UNKNOWN_ERROR, ERROR_SEVERITY.INFO,
                        ex);
                }

                return atomHopperResponse;
            }
		}

		/// <summary>
		/// Builds the AtomHopper Uri
		/// </summary>
		/// <returns></returns>
		public static Uri GetAtomHopperUri(string datacenter)
		{
			return DorrevioUtil.SplitUri(datacenter, AppSetting.Settings[WEBSITE_SETTING.ATOM_HOPPER_API_URL.ToString()]);
		}

		/// <summary>
		/// Attempts to parse the error message out of the response body.
		/// </summary>
		/// <param name="errorResponseBody">Atom Hopper error response body</param>
		/// <returns>error message</returns>
		static string ParseErrorMessage(string errorResponseBody)
		{
			// Empty or whitespace bodies get fixed text without a parse attempt.
			if (string.IsNullOrWhiteSpace(errorResponseBody))
				return "RCBU: Empty error response body.";

			try
			{
				XElement element = XElement.Load(new StringReader(errorResponseBody));
				// Looks for a message child of the root in the root's default namespace. If it is
				// absent the result is null, and malformed XML returns the fixed text from the
				// catch.
				var messageElement = element.Element(element.GetDefaultNamespace() + "message");
				return messageElement == null ? null : messageElement.Value;
			}
			catch
			{
				return "RCBU: Unable to parse error response body XML.";
			}
		}
	}
}
