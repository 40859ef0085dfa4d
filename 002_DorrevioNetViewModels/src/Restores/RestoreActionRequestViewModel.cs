/*
 * Checks a request to apply a named action to one restore: Id must be at least 1,
 * EncryptedPassword must match the configured token format, and Action must name a RestoreAction
 * member.
 */
using Dorrevio.Net.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Restores
{
    public class RestoreActionRequestViewModel: ViewModelBase
    {
        [Required]
        public string Action { get; set; }

        [Range(1, Int32.MaxValue)]
        public int Id { get; set; }

        [RegexValidator(RegularExpressionResourceName = "VolumePasswordTokenFormat", RegularExpressionResourceType = typeof(ValidationExpressions), ErrorMessageResourceName = "VolumePasswordTokenFormat", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string EncryptedPassword { get; set; }

        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            RestoreAction restoreAction;
            // Enum.TryParse is case-sensitive here, so wrong casing or an unknown name yields this
            // single error, tied to the Action member.
            if (!Enum.TryParse(this.Action, out restoreAction))
            {
                yield return new ValidationResult(
                   "Action is not a valid Dorrevio.Net.ViewModels.Restores.RestoreAction",
                   new List<string>() { "Action" });
            }
        }
    }
}
