namespace Dorrevio.Net.Utility
{
    public static class Constants
    {
        /// <summary>Connection names of the databases SqlHelper opens.</summary>
        public enum SqlSetting { Core, Backup, Billing, Auditing }
    }
}
