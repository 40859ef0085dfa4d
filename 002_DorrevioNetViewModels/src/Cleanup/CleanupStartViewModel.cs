/*
 * Request to start a cleanup job on one machine agent; Range rejects an agent id of zero or below.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Cleanup
{
    public class CleanupStartViewModel
    {
        [Required]
        [Range(1, Int32.MaxValue)]
        public int machineAgentId { get; set; }
        /// <summary>
        /// The pattern must match the whole value, so exactly 512 hex digits pass, and a null value
        /// is not rejected here.
        /// </summary>
        [RegularExpression("[a-fA-F0-9]{512}", ErrorMessage = "The Encrypted Vault Password must be a 512 character hexadecimal value.")]
        public String encryptedPassword { get; set; }
    }
}
