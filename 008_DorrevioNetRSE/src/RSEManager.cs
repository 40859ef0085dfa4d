/*
 * Sends events to the remote event service and reads its replies over HTTP. Both public calls
 * build the scope URL, a fresh RSEHeader from settings and the auth token, and a ServiceRequest.
 * The headers are set on request.WebRequest after CreateRequest and before MakeRequest. Posting
 * logs request errors and swallows them, while polling logs them and rethrows. Polling fetches one
 * batch, filters it by event name or request id in the private overload, and returns it newest
 * first, with null meaning no events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.RSE
{
    public static class RSEManager
    {
        /// <summary>
        /// Catches every exception from building and sending the request and logs it at INFO
        /// severity under RSE_SERVICE_UNAVAILABLE, so the caller cannot tell whether the post
        /// reached the service; polling uses EXTERNAL_RSE_SERVICE_UNAVAILABLE instead.
        /// </summary>
        public static void PostMessage(RSEScope scope, RSEData rseData, string authToken)
        {
            using (var log = new ScopeLog())
            {
                RSEHeader header = new RSEHeader(authToken);

                try
                {
                    ServiceRequest request = new ServiceRequest(scope.ToUri(), HttpVerbs.POST);
                    request.CreateRequest(rseData);
                    header.SetHeaders(request.WebRequest);
                    request.MakeRequest<object>();
                }
                catch (Exception exc)
                {
                    DorrevioException.LogException("Error communicating with RSE", ERROR_CODE.RSE_SERVICE_UNAVAILABLE, ERROR_SEVERITY.INFO, exc);
                }
            }
        }

        public static List<RSEResponseEvent> GetMessages(RSEScope rseScope, RSERequestParameters rseRequestParameters, RSEData rseData, string authToken)
        {
            RSEHeader header = new RSEHeader(authToken);
            // The text of rseRequestParameters is appended to the absolute scope URL by plain
            // concatenation with no separator added, so that text has to supply any separator
            // itself.
            Uri url = new Uri(rseScope.ToUri().AbsoluteUri + rseRequestParameters.ToString());
            List<RSEResponseEvent> rseMessages;
            try
            {
                ServiceRequest request = new ServiceRequest(url);
                request.CreateRequest(null);
                header.SetHeaders(request.WebRequest);
                rseMessages = GetMessages(request, rseData);
                // An empty result becomes null rather than an empty list, so callers must
                // null-check. Otherwise the events are sorted by id, descending, which also
                // replaces whatever order the parallel filter produced.
                List<RSEResponseEvent> messageBatch = rseMessages.Any() ? rseMessages.OrderByDescending(e => e.id).ToList() : null;
                return messageBatch;
            }
            catch (Exception e)
            {
                throw DorrevioException.LogException("Error communicating with RSE", ERROR_CODE.EXTERNAL_RSE_SERVICE_UNAVAILABLE, ERROR_SEVERITY.INFO, e);
            }
        }

        private static List<RSEResponseEvent> GetMessages(ServiceRequest request, RSEData rseData)
        {
            List<RSEResponseEvent> messageCollection = new List<RSEResponseEvent>();
            RSEResponse response;
            try
            {
                response = request.MakeRequest<RSEResponse>();
                if (response != null)
                {
                    if (rseData != null)
                    {
                        List<RSEResponseEvent> matchingEvents = new List<RSEResponseEvent>();
                        object matchingLock = new object();
                        // The filter keeps an event when its Event equals the requested name, or
                        // else when its RequestId equals the requested id, or when neither filter
                        // is set. Example: with a filter of Event BackupCompleted and RequestId
                        // r1, an event BackupFailed carrying r1 is still kept, through the second
                        // test. Matches are added under a lock because List is not thread safe,
                        // and their order depends on thread scheduling.
                        Parallel.ForEach(response.events, re =>
                        {
                            if (!string.IsNullOrEmpty(rseData.Event) && re.data.Event.Equals(rseData.Event))
                            {
                                lock (matchingLock) matchingEvents.Add(re);
                            }
                            else if (!string.IsNullOrEmpty(rseData.RequestId) && re.data.RequestId.Equals(rseData.RequestId))
                            {
                                lock (matchingLock) matchingEvents.Add(re);
                            }
                            else if (string.IsNullOrEmpty(rseData.RequestId) && string.IsNullOrEmpty(rseData.Event))
                            {
                                lock (matchingLock) matchingEvents.Add(re);
                            }
                        });
                        messageCollection.AddRange(matchingEvents);
                    }
                    else
                    {
                        messageCollection.AddRange(response.events);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception thrown here is caught by the public overload's catch, which logs it
                // again and rethrows its own wrapped exception.
                throw DorrevioException.LogException("Error communicating with RSE", ERROR_CODE.EXTERNAL_RSE_SERVICE_UNAVAILABLE, ERROR_SEVERITY.INFO, e);
            }

            return messageCollection;
        }
    }
}
