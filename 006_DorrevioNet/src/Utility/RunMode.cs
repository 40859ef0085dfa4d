namespace Dorrevio.Net.Utility
{
    /// <summary>
    /// Run mode for command line use.
    /// </summary>
    public enum RunMode
    {
        /// <summary>
        /// Prompt run mode takes on user input from stdin during runtime.
        /// </summary>
        Prompt,

        /// <summary>
        /// Dryrun will not commit any action or changes during runtime.
        /// </summary>
        Dryrun,

        /// <summary>
        /// Force commit any and all actions. Mainly used for batch and cron.
        /// </summary>
        Force
    }
}
