/*
 * Request to replace a volume password, carrying the old and new encrypted passwords as hex
 * strings and the volume's main and failover URIs.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Models.DorrevioSystem
{
    [Serializable]
    public class ChangeVolumePassword : BaseModel
    {
        public string OldEncryptedPasswordHex { get; set; }

        public string NewEncryptedPasswordHex { get; set; }

        public string VolumeUri { get; set; }

        public string VolumeFailoverUri { get; set; }
    }
}
