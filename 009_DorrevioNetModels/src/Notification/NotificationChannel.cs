/*
 * Channels from Email (1) to RBA (7); both aliases equal Email.
 */
namespace Dorrevio.Net.Models.Notification
{
  public enum NotificationChannel
  {
    Email = 1,
    SMS,
    Twitter,
    RSS,
    PushApple,
    PushAndroid,
    RBA,
    DEDICATED_EMAIL = Email,
    EMAIL = Email,
  }
}
