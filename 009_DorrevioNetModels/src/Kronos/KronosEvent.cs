/*
 * Records one event for a domain user, which may be tied to a machine agent, a web request and an
 * exception id. The event time can be given only through the constructor. The one validation rule
 * requires a machine agent id on agent-shutdown events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Models.Kronos
{
    public class KronosEvent : BaseModel
    {
        #region DomainUsernameId
        private int _domainUsernameId;
        public int DomainUsernameId
        {
            get { return this._domainUsernameId; }
            set { this._domainUsernameId = value; }
        }
        #endregion

        #region MachineAgentId
        private int? _machineAgentId;
        public int? MachineAgentId
        {
            get { return this._machineAgentId; }
            set { this._machineAgentId = value; }
        }
        #endregion

        #region EventType
        private KronosEventType _eventType;

        public KronosEventType EventType
        {
            get { return this._eventType; }
            set { this._eventType = value; }
        }
        #endregion

        #region EventTime
        /// <summary>
        /// A private auto-property serves as the backing store. The parameterless constructor
        /// leaves it at DateTime.MinValue.
        /// </summary>
        private DateTime _eventTime { get; set; }

        /// <summary>
        /// Has no setter, so code outside the class can set the time only through the DateTime
        /// constructor.
        /// </summary>
        public DateTime EventTime
        {
            get { return this._eventTime; }
        }
        #endregion
        #region WebRequestGuid
        private Guid? _webRequestGuid;

        public Guid? WebRequestGuid
        {
            get { return this._webRequestGuid; }
            set { this._webRequestGuid = value; }
        }
        #endregion
        #region ExceptionId
        private int? _exceptionId;

        public int? ExceptionId
        {
            get { return this._exceptionId; }
            set { this._exceptionId = value; }
        }
        #endregion

        public KronosEvent() { }
        
        public KronosEvent(DateTime eventTime)
        {
            this._eventTime = eventTime;
        }

        #region Validate
        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Yields one result naming MachineAgentId when an AgentShutdown event has none.
            // Example: AgentShutdown with a null id gives one error, and the same event with id 5
            // gives none. Any other event type gives nothing, unlike the base method, which yields
            // a single null.
            if (this.MachineAgentId == null && this.EventType == KronosEventType.AgentShutdown)
            {
                yield return new ValidationResult("This event must have a MachineAgentId", new List<string>() {"MachineAgentId"});
            }
        }
        #endregion
    }
}
