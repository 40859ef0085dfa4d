/*
 * Billing event types are numbered from 1 and trigger kinds from 2; RestoreStarted is an alias of
 * StartRestore (3).
 */
namespace Dorrevio.Net.Models.Billing
{
    public enum BillingEvents
    {
      License = 1,
        Usage,
        BandwidthIn,
        BandwithOut
    }

  public enum BillingEventTriggers
  {
    StartBackup = 2,
    StartRestore,
    StartCleanup,
    DailyScan,
    RestoreStarted = StartRestore,
  }
}
