/*
 * Validates a request that names a backup action and carries a positive Id, and checks that Action
 * parses as a BackupAction member.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Backups
{
    public class BackupActionRequestViewModel : ViewModelBase
    {
        [Required]
        public string Action { get; set; }

        [Range(1, int.MaxValue)]
        public int Id { get; set; }


        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            BackupAction backupAction;
            // TryParse returns false for null or unmatched text, which yields one error tied to
            // Action.
            if (!Enum.TryParse<BackupAction>(Action, out backupAction))
            {
                yield return new ValidationResult("Action is not a valid Dorrevio.Net.ViewModels.Backups.BackupAction", new List<string> { "Action" });
            }
        }
    }
}
