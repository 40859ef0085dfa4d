/*
 * Sends messages to RSE and reads events back over HTTP through ServiceRequest. PostMessage builds
 * the endpoint from an RSEScope, hands the RSEData to CreateRequest, applies an RSEHeader and
 * sends a POST; any failure is logged rather than thrown. The public GetMessages appends the
 * request parameters to the scope URI and sends a GET. It lets the private overload filter the
 * returned events against an optional RSEData, then sorts them by descending id. On the read path,
 * failures are logged and the value returned by LogException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.RSE
{
    public static class RSEManager
    {
        /// <summary>
        /// Posts message to RSE.
        /// </summary>
        /// <param name="scope">RSE Scope</param>
        /// <param name="rseData">RSE data to be sent to RSE.</param>
        /// <param name="authToken">authorization token</param>
        public static void PostMessage(RSEScope scope, RSEData rseData, string authToken)
        {
            // The using block disposes the ScopeLog on every exit path, including after a caught
            // exception.
            using (new ScopeLog())
            {
                RSEHeader rseHeader = new RSEHeader(authToken);
                ServiceRequest request;
                try
                {
                    request = new ServiceRequest(scope.ToUri(), HttpVerbs.POST, null);

                    // Headers go onto request.WebRequest after CreateRequest has taken the payload
                    // and before MakeRequest sends the request.
                    request.CreateRequest(rseData);
                    rseHeader.SetHeaders(request.WebRequest);
                    // The response is read as object and discarded, so only whether the call
                    // throws matters.
                    request.MakeRequest<object>(true);
                }
                catch (Exception e)
                {
                    // The exception is logged and not rethrown, so callers receive no indication
                    // that the post failed.
                    DorrevioException.LogException("Error communicating with RSE", ERROR_CODE.RSE_POST_ERROR, ERROR_SEVERITY.NONE, e);
                }
            }
        }

        /// <summary>
        /// Gets a listing of all messages from RSE that are newer than the RseRequestParameters.Since parameter.
        /// </summary>
        /// <param name="rseScope">RSE Scope</param>
        /// <param name="rseRequestParameters">Parameter values placed on the request URI</param>
        /// <param name="authToken">authorization token</param>
        public static List<RSEResponseEvent> GetMessages(RSEScope rseScope, RSERequestParameters rseRequestParameters,
            RSEData rseData = null, string authToken = null)
        {
            // authToken defaults to null and is passed straight into the X-Auth-Token header.
            RSEHeader rseHeader = new RSEHeader(authToken);
            Uri rseUri = new Uri(rseScope.ToUri().AbsoluteUri + rseRequestParameters.ToString());
            ServiceRequest request;

            try
            {
                request = new ServiceRequest(rseUri, HttpVerbs.GET, null);

                // A null payload means the GET carries no body.
                request.CreateRequest(null);
                rseHeader.SetHeaders(request.WebRequest);

                List<RSEResponseEvent> rseResponseEvents = GetMessages(request, rseData);
                // An empty result is returned as null rather than as an empty list. Otherwise
                // events are sorted by descending id, so ids 3, 9, 5 come back as 9, 5, 3.
                return rseResponseEvents.Any() ? (from e in rseResponseEvents select e).OrderByDescending(e => e.id).ToList() : null;
            }
            catch (Exception e)
            {
                throw DorrevioException.LogException("Error communicating with RSE", ERROR_CODE.RSE_GET_ERROR, ERROR_SEVERITY.NONE, e);
            }
        }

        /// <summary>
        /// Gets messages from RSE.
        /// </summary>
        /// <param name="request">request</param>
        /// <param name="rseData">rseData</param>
        /// <returns>RSE response.</returns>
        private static List<RSEResponseEvent> GetMessages(ServiceRequest request, RSEData rseData)
        {
            // The list starts empty, so a null response yields an empty list, which the public
            // overload then turns into null.
            List<RSEResponseEvent> rseResponseEvents = new List<RSEResponseEvent>();

            try
            {
                RSEResponse rseResponse = request.MakeRequest<RSEResponse>(true);

                if (rseResponse != null)
                {
                    // When rseData is null, every event in the response is kept unfiltered.
                    if (rseData != null)
                    {
                        List<RSEResponseEvent> matchingEvents = new List<RSEResponseEvent>();

                        // Events are tested in parallel, so each add to matchingEvents is locked
                        // and the list's order need not follow the response order. The caller's
                        // sort by id sets the final order.
                        System.Threading.Tasks.Parallel.ForEach(rseResponse.events, re =>
                        {
                            // The first branch that applies wins, so a filter acts as an OR of its
                            // fields. For example, with Event "StartBackup" and RequestId "r1", an
                            // event named StartBackup is kept, and so is any other event whose
                            // RequestId is "r1".
                            if (!String.IsNullOrEmpty(rseData.Event) && re.data.Event.Equals(rseData.Event))
                            {
                                lock (matchingEvents) matchingEvents.Add(re);
                            }
                            else if (!String.IsNullOrEmpty(rseData.RequestId) && re.data.RequestId.Equals(rseData.RequestId))
                            {
                                lock (matchingEvents) matchingEvents.Add(re);
                            }
                            else if (String.IsNullOrEmpty(rseData.RequestId) && String.IsNullOrEmpty(rseData.Event))
                            {
                                lock (matchingEvents) matchingEvents.Add(re);
                            }
                        });
                        rseResponseEvents.AddRange(matchingEvents);
                    }
                    else
                    {
                        rseResponseEvents.AddRange(rseResponse.events);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure here is logged and thrown; the public GetMessages catches it and logs
                // it a second time.
                throw DorrevioException.LogException("Error communicating with RSE", ERROR_CODE.RSE_GET_ERROR, ERROR_SEVERITY.NONE, e);
            }

            return rseResponseEvents;
        }
    }
}
