/*
 * Request to apply a named action to one backup with a positive id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Backups
{
    public class BackupActionRequestViewModel : ViewModelBase
    {
        [Required]
        public String Action { get; set; }

        [Range(1, Int32.MaxValue)]
        public int Id { get; set; }

        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            BackupAction action;
            // The action text must parse as BackupAction, either as a name or as a number; a
            // failure yields one error keyed to Action.
            if (!Enum.TryParse(Action, out action))
                yield return new ValidationResult(string.Format("Action is not a valid Dorrevio.Net.ViewModels.Backups.BackupAction"), new List<string> { "Action" });
        }
    }
}
