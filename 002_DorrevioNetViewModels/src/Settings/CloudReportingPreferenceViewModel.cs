/*
 * Holds a user's choice of daily and weekly summary report emails and the address they go to, and
 * converts implicitly both to and from the stored preference record. The conversion from the
 * record also stamps the datacenter of the running API instance. The conversion back to the record
 * drops that datacenter and the success message. Validation asks for an address only when at least
 * one of the two subscriptions is on.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Validation;
using Dorrevio.Net.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Settings
{
    public class CloudReportingPreferenceViewModel : ViewModelBase
    {
        [Required(ErrorMessage = "Please select whether you would like daily summary reports.")]
        public Boolean IsSubscribedDaily { get; set; }
        [Required(ErrorMessage = "Please select whether you would like weekly summary reports.")]
        public Boolean IsSubscribedWeekly { get; set; }
        [EmailFormat(ErrorMessage = "Please enter a valid Email Address.")]
        public String EmailAddress { get; set; }
        public String SuccessMessage { get; set; }
        public string Datacenter { get; set; }


        /// <summary>
        /// The datacenter comes from the API instance handling the call, not from the stored
        /// record.
        /// </summary>
        public static implicit operator CloudReportingPreferenceViewModel(CloudReportingPreference m)
        {
            return new CloudReportingPreferenceViewModel()
            {
                IsSubscribedDaily = m.IsSubscribedDaily,
                IsSubscribedWeekly = m.IsSubscribedWeekly,
                EmailAddress = m.EmailAddress,
                Datacenter = DorrevioUtil.GetDataCenterOfAPIInstance().ToString()
            };
        }

        /// <summary>
        /// Only the two subscription flags and the address reach the record.
        /// </summary>
        public static implicit operator CloudReportingPreference(CloudReportingPreferenceViewModel vm)
        {
            return new CloudReportingPreference()
            {
                IsSubscribedDaily = vm.IsSubscribedDaily,
                IsSubscribedWeekly = vm.IsSubscribedWeekly,
                EmailAddress = vm.EmailAddress
            };
        }

        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // With both subscriptions off, this method yields no errors, even for an empty or
            // malformed address.
            if (IsSubscribedDaily || IsSubscribedWeekly)
            {
                EmailFormat emailattribute = new EmailFormat();
                // An empty address and a malformed one get separate messages, and each call yields
                // at most one result.
                if (String.IsNullOrEmpty(EmailAddress))
                {
                    yield return new ValidationResult("Please enter an Email Address.", new List<string>() { "EmailAddress" });
                }
                else if (!emailattribute.IsValid(this.EmailAddress))
                {
                    yield return new ValidationResult("Please enter a valid Email Address.", new List<string>() { "EmailAddress" });
                }
            }
        }

    }
}
