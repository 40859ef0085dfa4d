using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// Base for view models validated through IValidatableObject. Every Validate override here
    /// yields a null entry, which callers of Validate must be ready to skip.
    /// </summary>
    public abstract class ViewModelBase : IValidatableObject
    {
        /// <summary>
        /// This method must be invoked from the derivied object in case of any override in the derived object
        /// On the whole, it is mandatory to invoke this basey empty method to be functional to use the DataAnnotations
        /// as well as the customs model validation thru the Validate method.
        /// </summary>
        /// <param name="validationContext">object context for validation</param>
        /// <returns>a valid validationresult or none</returns>
        public virtual IEnumerable<ValidationResult> Validate( ValidationContext validationContext)
        {
            // an empty result returned to initialize
            yield return null;
        }
    }
}
