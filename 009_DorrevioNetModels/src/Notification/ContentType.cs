/*
 * Content formats numbered from 1; Html is an alias of HTML (2).
 */
namespace Dorrevio.Net.Models.Notification
{
  public enum ContentType
  {
    PlainText = 1,
    HTML,
    RBA,
    Html = HTML,
  }
}
