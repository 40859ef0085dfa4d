/*
 * Carries a request to create a volume password from an encrypted hex string and converts it into
 * the CreateVolumePassword domain object. EncryptedPasswordHex is required and must match the same
 * VolumePasswordTokenFormat regular expression resource used for password changes.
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
    /// A ViewModel that represents an agents credentials to create volume passwords
    /// </summary>
    [Serializable]
    public class CreateVolumePasswordViewModel
    {
        /// <summary>
        /// The machine agent that this token pertains to
        /// </summary>
        [Required]
        public int MachineAgentId { get; set; }

        /// <summary>
        /// The encrypted password hex to be converted into a volume password
        /// </summary>
        [Required]
        [RegexValidator(
            RegularExpressionResourceName = "VolumePasswordTokenFormat",
            RegularExpressionResourceType = typeof(ValidationExpressions),
            ErrorMessageResourceName = "VolumePasswordTokenFormat",
            ErrorMessageResourceType = typeof(ValidationMessages))]
        public string EncryptedPasswordHex { get; set; }

        /// <summary>
        /// Converts a viewmodel and translates it into a model object
        /// </summary>
        /// <param name="createVolumePasswordViewModel">The viewmodel that represents an agents credentials to create volume passwords</param>
        /// <returns>The CreateVolumePassword model object translated from the viewmodel</returns>
        public static implicit operator CreateVolumePassword(CreateVolumePasswordViewModel createVolumePasswordViewModel)
        {
            // Runs implicitly on assignment and copies only EncryptedPasswordHex; MachineAgentId
            // stays on the view model.
            return new CreateVolumePassword
            {
                EncryptedPasswordHex = createVolumePasswordViewModel.EncryptedPasswordHex
            };
        }
   }
}
