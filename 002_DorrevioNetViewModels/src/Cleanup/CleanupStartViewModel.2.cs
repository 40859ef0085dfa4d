/*
 * Request to start cleanup for one machine agent. The optional encrypted password, when given,
 * must be exactly 512 hexadecimal characters, because the attribute matches the whole value.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels.Cleanup
{
    public class CleanupStartViewModel
    {
        [Required]
        [Range(1, int.MaxValue)]
        public int machineAgentId { get; set; }

        [RegularExpression("[a-fA-F0-9]{512}", ErrorMessage = "The Encrypted Vault Password must be a 512 character hexadecimal value.")]
        public string encryptedPassword { get; set; }
    }
}
