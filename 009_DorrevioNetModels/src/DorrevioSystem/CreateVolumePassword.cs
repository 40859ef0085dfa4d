/*
 * Request to set a volume password: the encrypted password as hex plus the volume and failover
 * URIs.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Models.DorrevioSystem
{
    [Serializable]
    public class CreateVolumePassword : BaseModel
    {
        public string EncryptedPasswordHex { get; set; }

        public string VolumeUri { get; set; }

        public string VolumeFailoverUri { get; set; }
    }
}
