// DataAnnotations validation of a view model through the project's attributes and messages.
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Validation;
using Dorrevio.Net.ViewModels;
using Xunit;

namespace Dorrevio.Tests;

public class ValidationTests
{
    private static List<string> Errors(object model)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(model, new ValidationContext(model), results, true);
        return results.Select(r => r.ErrorMessage).ToList();
    }

    [Fact]
    public void VolumePasswordTokenMustBe512HexCharacters()
    {
        Assert.Empty(Errors(new CreateVolumePasswordViewModel { MachineAgentId = 1, EncryptedPasswordHex = new string('a', 511) + "F" }));
        Assert.Equal(new[] { ValidationMessages.VolumePasswordTokenFormat },
            Errors(new CreateVolumePasswordViewModel { MachineAgentId = 1, EncryptedPasswordHex = new string('g', 512) }));
        Assert.Equal(new[] { "The EncryptedPasswordHex field is required." },
            Errors(new CreateVolumePasswordViewModel { MachineAgentId = 1, EncryptedPasswordHex = "" }));
    }
}
