namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// ChangeVolumePasswordMessage tells the machine the current password,
    /// the new password, and the volume Uri.
    /// </summary>
    public class ChangeVolumePasswordMessage : RSEDataObject
    {
        /// <summary>
        /// Both passwords are encrypted hex, so the agent can check the old password before the new
        /// one applies.
        /// </summary>
        public string OldEncryptedPasswordHex { get; set; }
        public string NewEncryptedPasswordHex { get; set; }
        public string VolumeUri { get; set; }
        public string VolumeFailoverUri { get; set; }
    }
}
