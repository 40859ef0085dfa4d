/*
 * Carries an RSA public key as a modulus string and an integer ExponentHex, and converts it to and
 * from the RSAPublicKey security model. Both conversions are implicit, so the two types can be
 * assigned to each other without a cast, and each copies the two members unchanged. The Required
 * attributes take effect when the pair is validated as input.
 */
using Dorrevio.Net.Models.Security;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// A ViewModel that represents an RSA Public Key pair
    /// </summary>
    [Serializable]
    public class RSAPublicKeyPair
    {
        /// <summary>
        /// The modulus to represent an RSA Public Key
        /// </summary>
        [Required]
        public string ModulusHex { get; set; }

        /// <summary>
        /// The exponent to represent an RSA Public Key
        /// </summary>
        [Required]
        public int ExponentHex { get; set; }

        /// <summary>
        /// Converts a viewmodel and translates it into a model object
        /// </summary>
        /// <param name="key">The viewmodel that represents an RSA Public Key</param>
        /// <returns>The RSA Public Key model object translated from the viewmodel</returns>
        public static implicit operator RSAPublicKey(RSAPublicKeyPair key)
        {
            // A null pair throws NullReferenceException here, since the initializer reads its
            // members directly.
            return new RSAPublicKey
            {
                ModulusHex = key.ModulusHex,
                ExponentHex = key.ExponentHex
            };
        }

        /// <summary>
        /// Converts a model and translates it into a viewmodel object
        /// </summary>
        /// <param name="key">The model that represents an RSA Public Key</param>
        /// <returns>The RSA Public Key viewmodel object translated from the model</returns>
        public static implicit operator RSAPublicKeyPair(RSAPublicKey key)
        {
            // The same two members are copied in the opposite direction into a new view model.
            return new RSAPublicKeyPair
            {
                ModulusHex = key.ModulusHex,
                ExponentHex = key.ExponentHex
            };
        }
    }
}
