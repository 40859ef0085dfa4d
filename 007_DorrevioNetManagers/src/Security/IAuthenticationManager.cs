/*
 * Declares two ways to obtain LoginTicketData: from an AppUserCredentials object, or from a
 * username alone.
 */
#region

using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models.Security.Authentication;

#endregion

namespace Dorrevio.Net.Managers.Security
{
    public interface IAuthenticationManager
    {
        LoginTicketData Authenticate(AppUserCredentials appUserCredentials);
        LoginTicketData Authenticate(string username);
    }
}
