/*
 * Billing event whose type always reads as License (1), whatever is assigned.
 */
namespace Dorrevio.Net.Models.Billing
{
  public class LicenseBillingEvent : BillingEvent
  {
    public override int BillingEventType { get { return (int)BillingEvents.License; } }
  }
}
