namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// VerifyVolumePassword sends the agent the encrypted password together with
    /// the volume Uri and the failover volume Uri.
    /// </summary>
    public class VerifyVolumePassword : RSEDataObject
    {
        /// <summary>
        /// Same shape as CreateVolumePasswordMessage; the password stays encrypted hex from end to
        /// end.
        /// </summary>
        public string EncryptedPasswordHex { get; set; }
        public string VolumeUri { get; set; }
        public string VolumeFailoverUri { get; set; }
    }
}
