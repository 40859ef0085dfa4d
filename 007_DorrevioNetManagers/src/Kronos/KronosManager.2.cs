/*
 * Validates Kronos events and stores them. PostEvent checks the event's data annotations and
 * rejects the Unknown event type. When a machine agent ID is present, it also requires the domain
 * user to hold read access to that agent. Only then is the event handed to the Kronos data access
 * layer. Each failure is raised as the exception returned by DorrevioException.LogException, with
 * warning severity.
 */
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.DataAccess.Kronos;
using Dorrevio.Net.Models.Kronos;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models.Security;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Managers.Kronos
{
    public class KronosManager : IKronosManager
    {
        IAuthorizationManager _authorizationManager;
        IKronosDataAccess _kronosDataAccess;
        IAuthorizationDataAccess _authorizationDataAccess;

        public KronosManager(IAuthorizationManager authorizationManager, IKronosDataAccess kronosDataAccess, IAuthorizationDataAccess authorizationDataAccess)
        {
            _authorizationManager = authorizationManager;
            _kronosDataAccess = kronosDataAccess;
            _authorizationDataAccess = authorizationDataAccess;
        }

        public void PostEvent(KronosEvent kronosEvent)
        {
            //Validate Model throws System.ComponentModel.DataAnnotations.ValidationException
            try { Validator.ValidateObject(kronosEvent, new ValidationContext(kronosEvent)); }
            catch (ValidationException exception)
            {
                // Without validateAllProperties set, ValidateObject checks only Required
                // attributes on properties plus class-level rules, and throws on the first
                // failure; that one message is passed on with the original exception as the inner
                // cause.
                throw DorrevioException.LogException(exception.ValidationResult.ErrorMessage, ERROR_CODE.INVALID_PARAMETER, ERROR_SEVERITY.WARNING, exception);
            }

            //Cannot log an unknown Event
            if (kronosEvent.EventType == KronosEventType.Unknown)
            {
                // A new DorrevioDirectObjectReferenceException is the inner exception here and for
                // the ownership failure below.
                throw DorrevioException.LogException("Cannot log an unknown Kronos Event", ERROR_CODE.KRONOS_UNKNOWN_EVENT, ERROR_SEVERITY.WARNING, new DorrevioDirectObjectReferenceException());
            }

            // A null agent ID skips the ownership check entirely, so events not tied to an agent
            // are stored for any user.
            if (kronosEvent.MachineAgentId != null)
            {
                //Ensure that the MachineAgent the user is logging events for is owned by the domainUser. 
                //This check is also needed on the DA for other API's
                if (!_authorizationDataAccess.HasEntityAccess(kronosEvent.DomainUsernameId, ENTITY.MachineAgent, (int)kronosEvent.MachineAgentId, ENTITY_ACCESS_TYPE.Read))
                {
                    throw DorrevioException.LogException("Cannot log Kronos Event for a machineAgentId not owned by domainUserId", ERROR_CODE.ACCESS_TOKEN_DOES_NOT_HAVE_ACCESS_TO_SLICE, ERROR_SEVERITY.WARNING, new DorrevioDirectObjectReferenceException());
                }
            }

            // Reached only after every check passes; nothing is written if any earlier step
            // throws.
            _kronosDataAccess.PostEvent(kronosEvent);
        }
    }
}
