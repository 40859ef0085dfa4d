/*
 * Binds a user's daily and weekly summary-report subscriptions and email address, converting them
 * to and from the CloudReportingPreference model. Validate makes the email mandatory only when at
 * least one subscription is on. Datacenter is filled only when building from the model, using
 * DorrevioUtil.GetDataCenterOfAPIInstance. Neither Datacenter nor SuccessMessage is copied back
 * into the model.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Validation;

namespace Dorrevio.Net.ViewModels.Settings
{
  public class CloudReportingPreferenceViewModel : ViewModelBase
  {

    [Required(ErrorMessage = "Please select whether you would like daily summary reports.")]
    public bool IsSubscribedDaily { get; set; }

    [Required(ErrorMessage = "Please select whether you would like weekly summary reports.")]
    public bool IsSubscribedWeekly { get; set; }

    [EmailFormat(ErrorMessage = "Please enter a valid Email Address.")]
    public string EmailAddress { get; set; }

    public string SuccessMessage { get; set; }

    public string Datacenter { get; set; }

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

    public static implicit operator CloudReportingPreference(CloudReportingPreferenceViewModel vm)
    {
      return new CloudReportingPreference()
      {
        IsSubscribedDaily = vm.IsSubscribedDaily,
        IsSubscribedWeekly = vm.IsSubscribedWeekly,
        EmailAddress = vm.EmailAddress
      };
    }

    #region IValidatableObject Members

    public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
      // With both subscriptions off, no email checks run, so any text or none passes this method.
      if (IsSubscribedDaily || IsSubscribedWeekly)
      {
        EmailFormat emailFormatValidator = new EmailFormat();

        // first make sure we have an email
        if (string.IsNullOrEmpty(EmailAddress))
        {
          // Empty and null share this message. The format check below runs only for non-empty
          // text, so at most one error is returned.
          yield return new ValidationResult("Please enter an Email Address.", new List<string> { "EmailAddress" });
        }
        // if they typed something in for the email, make sure it is valid
        else if (!emailFormatValidator.IsValid(EmailAddress))
        {
          yield return new ValidationResult("Please enter a valid Email Address.", new List<string> { "EmailAddress" });
        }
      }
    }

    #endregion
  }
}
