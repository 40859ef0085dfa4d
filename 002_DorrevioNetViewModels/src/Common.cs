/*
 * Defines the request for checking an encrypted volume password against a machine agent and
 * backup, and the base class whose overridable Validate carries cross-field checks.
 */
using Dorrevio.Net.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels
{
    [Serializable]
    public class VerifyVolumePasswordViewModel
    {
        [Required]
        public int MachineAgentId { get; set; }

        [Required]
        public string EncryptedPasswordHex { get; set; }

        [Required]
        public int BackupId { get; set; }
    }

    public abstract class ViewModelBase : IValidatableObject
    {
        public virtual System.Collections.Generic.IEnumerable<System.ComponentModel.DataAnnotations.ValidationResult> Validate(System.ComponentModel.DataAnnotations.ValidationContext validationContext)
        {
            // Validator counts a null result as success, so the base adds no errors.
            yield return null;
        }
    }
}
