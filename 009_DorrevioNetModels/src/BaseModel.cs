using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Models
{
    /// <summary>
    /// Base class for all business entity objects.
    /// It impliments the IValidatableObject interface to externalel validate objects
    /// </summary>
    [Serializable()]
    public abstract class BaseModel: IValidatableObject
    {
        #region ID
        private int id;
        /// <summary>
        /// Database ID
        /// </summary>
        public int ID
        {
            // Zero until the record is assigned an identity.
            get { return this.id; }
            set { this.id = value; }
        }
        #endregion

        #region LastUpdatedBy
        private string lastUpdatedBy;
        /// <summary>
        /// Last Udpated By
        /// </summary>
        public string LUB
        {
            get { return this.lastUpdatedBy; }
            set { this.lastUpdatedBy = value; }
        }
        #endregion

        #region LastUpdatedDate
        private DateTime lastUpdatedDate;
        /// <summary>
        /// Last Updated Date
        /// </summary>
        public DateTime LUD
        {
            get { return this.lastUpdatedDate; }
            set { this.lastUpdatedDate = value; }
        }
        #endregion

        /// <summary>
        /// Validation method which runds all the validation rules
        /// </summary>
        public virtual IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Yields a single null entry rather than an empty sequence, so callers that enumerate
            // the results must skip nulls.
            yield return null;
        }
    }
}
