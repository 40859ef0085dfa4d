/*
 * Carries an agent's login fields and converts them to and from the AgentCredentials domain
 * object. Username, AgentPassword and AgentVersion are required, with their error messages looked
 * up in the ValidationMessages resources. Region stores nothing of its own and is worked out from
 * ServiceNetId on every read. Both conversions are explicit, so callers must cast, and they move
 * only the username and password; AgentVersion, ServiceNetId, IpAddresses and
 * AuthenticationErrorMessage never cross into or out of the model.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels.Authentication;
using Dorrevio.Net.Validation;
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// A ViewModel that represents agent authentication credentials
    /// </summary>
    [Serializable]
    public class AgentAuthViewModel : ViewModelBase, IAuthCredentials
    {
        /// <summary>
        /// Markup that represent a message that will indicate if authentication failed
        /// </summary>
        public string AuthenticationErrorMessage { get; set; }

        /// <summary>
        /// The agents username
        /// </summary>
        [Required(ErrorMessageResourceName = "UsernameRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string Username { get; set; }

        /// <summary>
        /// The agents password
        /// </summary>
        [Required(ErrorMessageResourceName = "PasswordRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string AgentPassword { get; set; }

        /// <summary>
        /// The agent version
        /// </summary>
        [Required(ErrorMessageResourceName = "AgentVersionRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string AgentVersion { get; set; }

        /// <summary>
        /// The api service net id, from which the region is derived.
        /// </summary>
        public string ServiceNetId { get; set; }

        /// <summary>
        /// The agents data center region
        /// </summary>
        public string Region 
        {
            // Recomputed through DorrevioUtil.GetRegionFromDC each time it is read, so changing
            // ServiceNetId changes Region at once; with no setter, the value can only come from
            // ServiceNetId.
            get { return DorrevioUtil.GetRegionFromDC(ServiceNetId); }
        }

        /// <summary>
        /// The agents ip addresses
        /// </summary>
        public IpAddresses IpAddresses { get; set; }

        /// <summary>
        /// Converts a viewmodel and translates it into a model object
        /// </summary>
        /// <param name="cred">The viewmodel that represents authentication credentials</param>
        /// <returns>The authentication credentials model object translated from the viewmodel</returns>
        public static explicit operator AgentCredentials(AgentAuthViewModel cred)
        {
            // The view model's AgentPassword becomes the model's AgentKey; a null argument throws
            // NullReferenceException on the first member read.
            return new AgentCredentials { Username = cred.Username, AgentKey = cred.AgentPassword };
        }

        /// <summary>
        /// Converts a model and translates it into a viewmodel object
        /// </summary>
        /// <param name="cred">The model that represents authentication credentials</param>
        /// <returns>The authentication credentials viewmodel object translated from the model</returns>
        public static explicit operator AgentAuthViewModel(AgentCredentials cred)
        {
            // AgentKey maps back to AgentPassword, and every other property of the new view model
            // keeps its default value.
            return new AgentAuthViewModel { Username = cred.Username, AgentPassword = cred.AgentKey };
        }
   }
}
