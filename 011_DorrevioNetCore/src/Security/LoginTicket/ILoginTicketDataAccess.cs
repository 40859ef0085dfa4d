/*
 * Abstraction for reading the ticket attached to the current thread.
 */
namespace Dorrevio.Net.Core.Security.LoginTicket
{
    public interface ILoginTicketDataAccess
    {
        LoginTicketData GetCurrentTicket();
    }
}
