/*
 * Turns a notification view model into email text by choosing an embedded XSLT stylesheet and a
 * mode, then running the shared transform in Generator.
 */
using Dorrevio.Net.Templates.ViewModels;

namespace Dorrevio.Net.Templates.Email
{
    public enum EmailType
    {
        SUBJECT,
        PLAINTEXT,
        HTML,
        Plain,
        Html,
        MULTI
    }

    public enum TemplateName
    {
        BackupCompleted,
        RestoreCompleted,
        CloudEmailReport,
        EncryptionPasswordChanged,
        SystemDown,
        BackupVaultRecreated,
        BackupReport,
        CloudReporting,
        RestoreReport,
    }

    public class EmailGenerator : Generator
    {
        public string Generate(NotificationViewModel viewModel, EmailType type, TemplateName template)
        {
            // The member name is used verbatim in the resource name
            // Dorrevio.Net.Templates.Views.{name}.xslt, so renaming a member breaks the lookup.
            XSLTemplate = template.ToString();
            // This name, with its letter case kept, becomes the root element of the XML built from
            // the view model.
            XSLMode = type.ToString();
            return Generate(viewModel);
        }
    }
}
