/*
 * Notification states numbered from 1; Pending and READY both alias Queued (1).
 */
namespace Dorrevio.Net.Models.Notification
{
  public enum Status
  {
    Queued = 1,
    Sent,
    Error,
    Pending = Queued,
    READY = Queued,
  }
}
