/*
 * Carries a request to replace one volume password token with another and converts it into the
 * ChangeVolumePassword domain object. Both hex strings are required and must match the regular
 * expression stored under the VolumePasswordTokenFormat resource name, with the error message
 * taken from the resource of the same name. MachineAgentId is part of the request but is not
 * copied into the model, so it remains available only on the view model.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Validation;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// A ViewModel that represents an agents credentials to change volume passwords
    /// </summary>
    [Serializable]
    public class ChangeVolumePasswordViewModel
    {
        /// <summary>
        /// The machine agent that this token pertains to
        /// </summary>
        [Required]
        public int MachineAgentId { get; set; }

        /// <summary>
        /// The old volume password to be changed
        /// </summary>
        [Required]
        [RegexValidator(
            RegularExpressionResourceName = "VolumePasswordTokenFormat",
            RegularExpressionResourceType = typeof(ValidationExpressions),
            ErrorMessageResourceName = "VolumePasswordTokenFormat",
            ErrorMessageResourceType = typeof(ValidationMessages))]
        public string OldEncryptedPasswordHex { get; set; }

        /// <summary>
        /// The new volume password to replace the old volume password.
        /// </summary>
        [Required]
        [RegexValidator(
            RegularExpressionResourceName = "VolumePasswordTokenFormat",
            RegularExpressionResourceType = typeof(ValidationExpressions),
            ErrorMessageResourceName = "VolumePasswordTokenFormat",
            ErrorMessageResourceType = typeof(ValidationMessages))]
        public string NewEncryptedPasswordHex { get; set; }

        /// <summary>
        /// Converts a viewmodel and translates it into a model object
        /// </summary>
        /// <param name="changeVolumePasswordViewModel">The viewmodel that represents an agents credentials to change volume passwords</param>
        /// <returns>The ChangeVolumePassword model object translated from the viewmodel</returns>
        public static implicit operator ChangeVolumePassword(ChangeVolumePasswordViewModel changeVolumePasswordViewModel)
        {
            // Implicit, so assigning the view model to a ChangeVolumePassword variable runs it;
            // the two hex strings are copied unchanged, without being decoded or checked again.
            return new ChangeVolumePassword
            {
                OldEncryptedPasswordHex = changeVolumePasswordViewModel.OldEncryptedPasswordHex,
                NewEncryptedPasswordHex = changeVolumePasswordViewModel.NewEncryptedPasswordHex
            };
        }

    }
}
