// DataAnnotations validation of a view model through the project's attributes and messages.
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Validation;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.ViewModels.Backups;
using Dorrevio.Net.ViewModels.BackupsAndRestores;
using Xunit;

namespace Dorrevio.Tests;

public class ValidationTests
{
    /// <summary>
    /// Passing true for validateAllProperties runs every validation attribute, not just Required.
    /// The messages are returned in the order the validator reports them.
    /// </summary>
    private static List<string> Errors(object model)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(model, new ValidationContext(model), results, true);
        return results.Select(r => r.ErrorMessage).ToList();
    }

    [Fact]
    public void VolumePasswordTokenMustBe512HexCharacters()
    {
        // 511 'a' characters plus "F" make 512, so mixed-case hex of exactly that length passes.
        Assert.Empty(Errors(new CreateVolumePasswordViewModel { MachineAgentId = 1, EncryptedPasswordHex = new string('a', 511) + "F" }));
        Assert.Equal(new[] { ValidationMessages.VolumePasswordTokenFormat },
            Errors(new CreateVolumePasswordViewModel { MachineAgentId = 1, EncryptedPasswordHex = new string('g', 512) }));
        // An empty string gives only the Required message, because the regular-expression check
        // accepts empty values and so adds no format message.
        Assert.Equal(new[] { "The EncryptedPasswordHex field is required." },
            Errors(new CreateVolumePasswordViewModel { MachineAgentId = 1, EncryptedPasswordHex = "" }));
    }

    [Fact]
    public void BackupConfigurationNameAndStartTimeRulesGiveTheirMessages()
    {
        // Every field except the name, AM/PM and recipients is valid, so each case below breaks
        // exactly one rule and expects exactly one message.
        BackupConfigurationViewModel Model(string name, string amPm, string recipients = "ops@example.test") => new BackupConfigurationViewModel
        {
            MachineAgentId = 1, BackupConfigurationName = name, IsActive = true, VersionRetention = 30,
            MissedBackupActionId = 1, Frequency = "Daily", StartTimeHour = 2, StartTimeMinute = 0, StartTimeAmPm = amPm, TimeZoneId = "UTC",
            NotifyFailure = true, NotifyRecipients = recipients,
            Inclusions = new List<BackupRestoreFileViewModel> { new BackupRestoreFileViewModel { FilePath = "/etc" } },
        };
        Assert.Empty(Errors(Model("Nightly", "AM")));
        Assert.Equal(new[] { "Please enter a valid formatted email address." }, Errors(Model("Nightly", "AM", "not-an-address")));
        Assert.Equal(new[] { ValidationMessages.BackupConfigurationNameRequired }, Errors(Model("", "AM")));
        // A name of 51 characters gives only the length message, while "Nightly" passes.
        Assert.Equal(new[] { ValidationMessages.BackupConfigurationNameLength }, Errors(Model(new string('n', 51), "AM")));
        // "XM" is neither AM nor PM, so only the AM/PM format message is returned.
        Assert.Equal(new[] { ValidationMessages.AMPMFormat }, Errors(Model("Nightly", "XM")));
    }
}
