/*
 * Abstracts reading the current thread's login ticket behind one method.
 */
namespace Dorrevio.Net.Core.Security.LoginTicket
{
    public interface ILoginTicketDataAccess
    {
        /// <summary>
        /// LoginTicketDataAccess returns null when the thread principal or its name is null.
        /// </summary>
        LoginTicketData GetCurrentTicket();
    }
}
