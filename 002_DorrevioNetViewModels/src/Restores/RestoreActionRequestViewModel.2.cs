using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Validation;

namespace Dorrevio.Net.ViewModels.Restores
{
    /// <summary>
    /// An action to run against an existing restore. Id must be at least 1.
    /// </summary>
    public class RestoreActionRequestViewModel : ViewModelBase
    {
        /// <summary>
        /// Restore Action
        /// </summary>
        [Required]
        public string Action { get; set; }

        /// <summary>
        /// Restore Id
        /// </summary>
        [Range(1, Int32.MaxValue)]
        public int Id { get; set; }

        /// <summary>
        /// Request to retain customer Volume Password that was encrypted using 
        /// the Api servers cert to encrypt
        /// </summary>
        [RegexValidator(RegularExpressionResourceName = "VolumePasswordTokenFormat", RegularExpressionResourceType = typeof(ValidationExpressions), ErrorMessageResourceName = "VolumePasswordTokenFormat", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string EncryptedPassword { get; set; }
        
        // need to pass in result for all the possible validation whether direct or custom so that they will be processed
        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // verify whether the Action is in the enum RestoreAction
            RestoreAction pattTest;
            // TryParse is case-sensitive here and also accepts numeric strings such as "1", even
            // when no RestoreAction member has that value. A null Action fails the parse, so
            // [Required] and this check both report it.
            if (! (Enum.TryParse(Action, out pattTest)))
            {
                yield return new ValidationResult("Action is not a valid Dorrevio.Net.ViewModels.Restores.RestoreAction", new List<string>() { nameof(Action) });
            }
        }

    }
}
