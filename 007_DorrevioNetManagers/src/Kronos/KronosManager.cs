/*
 * Accepts an agent event and stores it only after three checks run in order. The event object must
 * pass data-annotation validation, its type must not be Unknown, and, when a machine agent id is
 * given, the event's domain user needs write access to that agent. Each failed check is logged and
 * thrown as a Dorrevio exception with its own error code. The data-access write happens last.
 */
using Dorrevio.Net.DataAccess.Kronos;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Kronos;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;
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

            try
            {
                // This overload leaves validateAllProperties false, so property attributes other
                // than Required are not checked; the failing rule's message becomes the logged
                // error.
                Validator.ValidateObject(kronosEvent, new ValidationContext(kronosEvent, null, null));
            }
            catch (ValidationException ex)
            {
                throw DorrevioException.LogException(ex.ValidationResult.ErrorMessage, ERROR_CODE.VALIDATION_ERROR, ERROR_SEVERITY.ERROR, ex);
            }

            if (kronosEvent.EventType == KronosEventType.Unknown)
            {
                throw DorrevioException.LogException("Cannot log an unknown Kronos Event", ERROR_CODE.INVALID_ARGUMENTS, ERROR_SEVERITY.ERROR, new DataAccessException.DorrevioDirectObjectReferenceException());
            }

            // An event without a MachineAgentId skips the ownership check entirely.
            if (kronosEvent.MachineAgentId.HasValue && !_authorizationDataAccess.HasEntityAccess(kronosEvent.DomainUsernameId, ENTITY.MachineAgent, kronosEvent.MachineAgentId.Value, ENTITY_ACCESS_TYPE.WRITE))
            {
                throw DorrevioException.LogException("Cannot log Kronos Event for a machineAgentId not owned by domainUserId", ERROR_CODE.AUTHORIZATION_FAILURE, ERROR_SEVERITY.ERROR,
                    new DataAccessException.DorrevioDirectObjectReferenceException());
            }

            _kronosDataAccess.PostEvent(kronosEvent);
            
        }
    }
}
