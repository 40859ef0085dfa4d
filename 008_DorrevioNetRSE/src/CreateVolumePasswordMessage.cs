/*
 * Payload holding an encrypted password as a hex string, plus a volume URI and a failover URI.
 */
namespace Dorrevio.Net.RSE
{
    public class CreateVolumePasswordMessage : RSEDataObject
    {
        public string EncryptedPasswordHex { get; set; }
        public string VolumeUri { get; set; }
        public string VolumeFailoverUri { get; set; }
    }
}
