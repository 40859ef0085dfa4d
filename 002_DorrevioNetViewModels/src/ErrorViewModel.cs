namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// A view model for error responses
    /// </summary>
    public class ErrorViewModel
    {
        /// <summary>
        /// The exception ID recorded in the exception log table
        /// </summary>
        public string ExceptionId { get; set; }
    }
}
