namespace Dorrevio.Net.ViewModels
{
    using Validation;

    /// <summary>
    /// A viewModel for representing a switch set to true (if false)
    /// </summary>
    public class BackupConfigurationEnableViewModel
        : ViewModelBase
    {
        /// <summary>
        /// Gets or sets a value indicating whether the flag is enabled.
        /// </summary>
        [BooleanRequired(ErrorMessage = "Enable flag must be set to true or false")]
        public bool Enable { get; set; }
    }
}
