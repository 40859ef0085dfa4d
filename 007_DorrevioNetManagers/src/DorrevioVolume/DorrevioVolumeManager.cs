/*
 * A vault's backup volume is a Cloud Files container named by AgentManager.GetCFVolumeName, in the
 * region's storage endpoint of the current login ticket. The backup vault object inside it is
 * what CloudFiles.GetBackupVaultDetails reports.
 */
using System.Collections.Generic;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.DorrevioVolume
{
    public class DorrevioVolumeManager
    {
        private readonly CloudFiles _cloudFiles;

        public DorrevioVolumeManager(string region)
        {
            _cloudFiles = new CloudFiles(LoginTicketDataAccess.GetCurrent().GetCloudFilesStorageUrl(region), string.Empty);
        }

        /// <summary>The vault's container metadata, or null when the container is not there.</summary>
        public CFContainerMetaData GetVolumeDetails(string vaultGuid) => _cloudFiles.GetContainerMetaData(AgentManager.GetCFVolumeName(vaultGuid));

        public CFAccountMetaData GetCFAccountDetails() => _cloudFiles.GetCFAccountMetaData();

        /// <summary>The vault's volume name when its container exists, else an empty string.</summary>
        public string GetBackupVolume(string vaultGuid)
        {
            string volumeName = AgentManager.GetCFVolumeName(vaultGuid);
            return _cloudFiles.GetContainerMetaData(volumeName) != null ? volumeName : string.Empty;
        }

        public List<CFBackupVaultMetaData> GetBackupVaultsInVolume(string volumeName) => _cloudFiles.GetBackupVaultDetails(volumeName);

        /// <summary>Creates the vault's container; Cloud Files errors are thrown by CreateContainer.</summary>
        public bool AddBackupVolume(string vaultGuid)
        {
            using (new ScopeLog())
            {
                _cloudFiles.CreateContainer(AgentManager.GetCFVolumeName(vaultGuid));
                return true;
            }
        }

        /// <summary>The container's size and object count, or null when it is not there.</summary>
        public Container GetContainerDetails(string containerName)
        {
            var metaData = _cloudFiles.GetContainerMetaData(containerName);
            return metaData == null ? null : new Container { Name = containerName, Size = metaData.TotalBytes, Count = metaData.TotalObjects };
        }
    }
}
