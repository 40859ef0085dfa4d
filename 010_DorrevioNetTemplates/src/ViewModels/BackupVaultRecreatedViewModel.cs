/*
 * Supplies a machine name and an account id for the vault-recreated notice. Callers set AccountId
 * after construction, and it serializes as null until then.
 */
using System.Net.Mail;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.Templates.ViewModels
{
    public class BackupVaultRecreatedViewModel : NotificationViewModel
    {
        private MachineAgent _machine;
        public string AccountId;

        public string ComputerName
        {
            get { return _machine.MachineName; }
        }

        public BackupVaultRecreatedViewModel(MachineAgent machineAgent)
        {
            _machine = machineAgent;
        }
    }
}
