/*
 * Billing event plus when it was sent and the response code and message recorded for that send.
 */
using System;

namespace Dorrevio.Net.Models.Billing
{
  public class BillingEventNotifier : BillingEvent
  {
    public DateTime SentTime { get; set; }

    public string AtomHopperResponseCode { get; set; }

    public string AtomHopperResponseMessage { get; set; }
  }
}
