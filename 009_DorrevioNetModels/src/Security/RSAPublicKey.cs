/*
 * RSA public key: the modulus as hex text and the exponent held as an int, both marked required.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Models.Security
{
    [System.Serializable]
    public class RSAPublicKey
    {
        [Required]
        public string ModulusHex { get; set; }

        [Required]
        public int ExponentHex { get; set; }
    }
}
