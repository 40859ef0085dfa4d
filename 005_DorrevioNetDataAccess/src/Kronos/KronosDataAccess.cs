/*
 * Writes Kronos events to the Auditing database for the signed-in user only. The login ticket
 * source is injected through the constructor. PostEvent compares the event's DomainUsernameId with
 * the current ticket's UserDomainID and refuses to write on a mismatch. Otherwise it inserts the
 * event fields together with the ticket's audit name.
 */
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Models.Kronos;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.DataAccess.Kronos
{
    public class KronosDataAccess : IKronosDataAccess
    {
        private ILoginTicketDataAccess _loginTicketDataAccess;

        public KronosDataAccess(ILoginTicketDataAccess loginTicketDataAccess)
        {
            _loginTicketDataAccess = loginTicketDataAccess;
        }

        public void PostEvent(KronosEvent kronosEvent)
        {
            LoginTicketData ticket = _loginTicketDataAccess.GetCurrentTicket();

            if (ticket.UserDomainID != kronosEvent.DomainUsernameId)
            {
                // The check runs before any connection is opened. A mismatched event is logged and
                // thrown as a direct-object-reference error with the KRONOS_IMPERSONATION code.
                throw DorrevioException.LogException("Cannot log Kronos Event on behalf of another user", ERROR_CODE.KRONOS_IMPERSONATION, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException());
            }

            using (SqlHelper sqlHelper = new SqlHelper("Auditing"))
            {
                // The request GUID is passed in its string form. ExceptionId is passed through as
                // given.
                sqlHelper.ExecuteNonQuery("[spInsertKronosEvent]",
                    kronosEvent.DomainUsernameId,
                    kronosEvent.MachineAgentId,
                    kronosEvent.EventType,
                    kronosEvent.WebRequestGuid.ToString(),
                    kronosEvent.ExceptionId,
                    ticket.AuditName);
            }
        }
    }
}
