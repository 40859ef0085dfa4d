/*
 * Names one cleanup by id; Range rejects zero and negatives, which Required cannot do for an int.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Cleanup
{
    public class CleanupStateUpdateViewModel
    {
        [Required]
        [Range(1, Int32.MaxValue)]
        public int cleanupid { get; set; }
    }
}
