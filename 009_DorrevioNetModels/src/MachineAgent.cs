using System;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.Security;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1;

namespace Dorrevio.Net.Models
{
    /// <summary>
    /// Base class for the model of a computer that belongs to a user and has backed up to the online stroage
    /// </summary>
    [Serializable()]
    public abstract class MachineAgent : BaseModel
    {
        #region Fields


        #region Flavor
        /// <summary>
        /// Each subclass returns a fixed value, and Create maps these values back to concrete
        /// types.
        /// </summary>
        public abstract Flavor Flavor { get; }
        #endregion

        #region MachineName
        private string machineName;
        /// <summary>
        /// Name of machine on which the agent is installL
        /// </summary>
        public virtual string MachineName
        {
            get { return this.machineName; }
            set { this.machineName = value; }
        }
        #endregion

        #region Architecture
        private string architecture;
        /// <summary>
        /// Architecture of the Machine on which the agent is installL
        /// </summary>
        public virtual string Architecture
        {
            get { return this.architecture; }
            set { this.architecture = value; }
        }
        #endregion

        #region OS
        private string os;
        /// <summary>
        /// Operating System of the Machine on which the agent is installed
        /// </summary>
        public virtual string OS
        {
            get { return this.os; }
            set { this.os = value; }
        }
        #endregion

        #region OSVersion
        private string osVersion;
        /// <summary>
        /// Version of the Operating System on which the agent is installed
        /// </summary>
        public virtual string OSVersion
        {
            get { return this.osVersion; }
            set { this.osVersion = value; }
        }
        #endregion

        #region IsDisabled
        private bool isDisabled;
        /// <summary>
        /// Indicator if the agent is disabled
        /// </summary>
        public virtual bool IsDisabled
        {
            get { return this.isDisabled; }
            set { this.isDisabled = value; }
        }
        #endregion

        #region Status
        private string status;
        /// <summary>
        /// Status of the machine
        /// </summary>
        public virtual string Status
        {
            get { return this.status; }
            set { this.status = value; }
        }
        #endregion

        #region AgentVersion
        private string agentVersion;
        /// <summary>
        /// Version of the Agent installed. This Version number is used for Auto-update
        /// </summary>
        public string AgentVersion
        {
            get { return this.agentVersion; }
            set { this.agentVersion = value; }
        }
        #endregion

        #region AgentKey
        private string agentKey;
        /// <summary>
        /// Activatoion Key issued to the agent for activation which identifies the agent with LBUA
        /// </summary>
        public string AgentKey
        {
            get { return this.agentKey; }
            set { this.agentKey = value; }
        }
        #endregion

        #region HashedAgentKey
        private string hashedAgentKey;
        /// <summary>
        /// Hash-ed each of the Activatoion Key issued to the agent for activation which identifies the agent with LBUA
        /// </summary>
        public string HashedAgentKey 
        {
            get { return this.hashedAgentKey; }
            set { this.hashedAgentKey = value; }
        }
        #endregion

        #region VaultGuid
        private string vaultGuid;
        /// <summary>
        /// GUID of the Vault the agent is backing up ra the online storage account
        /// </summary>
        public string VaultGuid
        {
            get { return this.vaultGuid; }
            set { this.vaultGuid = value; }
        }
        
        #endregion

        #region VaultSize
        private string vaultSize;
        /// <summary>
        /// Size of the Vault the agent is backing up ra the online storage account
        /// </summary>
        public string VaultSize
        {
            get { return this.vaultSize; }
            set { this.vaultSize = value; }
        }
        #endregion

        #region PublicKey
        private RSAPublicKey publicKey;
        /// <summary>
        /// The public key used to TX encrypted data from the agent
        /// </summary>
        public RSAPublicKey PublicKey
        {
            get { return this.publicKey; }
            set { this.publicKey = value; }
        }
        #endregion

        #region IsEncrypted
        private bool isEncrypted;
        /// <summary>
        /// Whether the agent is initialized with password encryption or not.
        /// </summary>
        public bool IsEncrypted
        {
            get { return this.isEncrypted; }
            set { this.isEncrypted = value; }
        }
        #endregion

        #region EncryptedPassword
        private string encryptedPassword;
        /// <summary>
        /// The encrypted encryption password
        /// </summary>
        public string EncryptedPassword
        {
            get { return this.encryptedPassword; }
            set { this.encryptedPassword = value; }
        }
        #endregion

        #region IsDeleted
        private bool isDeleted;
        /// <summary>
        /// Mark the agent as deleted. This flag is used for billing.
        /// </summary>
        public bool IsDeleted
        {
            get { return this.isDeleted; }
            set { this.isDeleted = value; }
        }
        #endregion

        #region TimeOfLastSuccessfulBackup
        private DateTime? timeOfLastSuccessfulBackup;
        /// <summary>
        /// Gets or sets the time of last successful backup.
        /// </summary>
        public DateTime? TimeOfLastSuccessfulBackup
        {
            get { return this.timeOfLastSuccessfulBackup; }
            set { this.timeOfLastSuccessfulBackup = value; }
        }
        #endregion

        #region DeletedDateUTC
        private DateTime? deletedDateUTC;
        /// <summary>
        /// Gets or sets the deleted date.
        /// </summary>
        public DateTime? DeletedDateUTC
        {
            get { return this.deletedDateUTC; }
            set { this.deletedDateUTC = value; }
        }
        #endregion

        #region IsCloudDataDeleted
        private bool isCloudDataDeleted;
        /// <summary>
        /// Gets or sets whether the cloud data is deleted.
        /// </summary>
        public bool IsCloudDataDeleted
        {
            get { return this.isCloudDataDeleted; }
            set { this.isCloudDataDeleted = value; }
        }
        #endregion

        #region UseServiceNet
        private bool useServiceNet;
        /// <summary>
        /// Gets or sets the use ServiceNet setting
        /// </summary>
        public bool UseServiceNet
        {
            get { return this.useServiceNet; }
            set { this.useServiceNet = value; }
        }
        #endregion

        #region UseSFailover
        private bool useFailoverUri;
        /// <summary>
        /// Gets or sets the use failover setting
        /// </summary>
        public bool UseFailoverUri
        {
            get { return this.useFailoverUri; }
            set { this.useFailoverUri = value; }
        }
        #endregion

        #region ContainerName
        private string containerName;
        /// <summary>
        /// Gets or sets the container name
        /// </summary>
        public string ContainerName
        {
            get { return this.containerName; }
            set { this.containerName = value; }
        }
        #endregion

        #region StorageProvider
        private StorageProvider storageProvider;
        /// <summary>
        /// Gets or sets the storage provider
        /// </summary>
        public StorageProvider StorageProvider
        {
            get { return this.storageProvider; }
            set { this.storageProvider = value; }
        }
        #endregion

        #region StorageLocation
        private StorageLocation? storageLocation;
        /// <summary>
        /// Gets or sets the storage location
        /// </summary>
        public StorageLocation? StorageLocation
        {
            get { return this.storageLocation; }
            set { this.storageLocation = value; }
        }
        #endregion

        #region StorageLocationBaseUrl
        private string storageLocationBaseUrl;
        /// <summary>
        /// Gets or sets the storage location base url
        /// </summary>
        public string StorageLocationBaseUrl
        {
            get { return this.storageLocationBaseUrl; }
            set { this.storageLocationBaseUrl = value; }
        }
        #endregion

        #region PublicIPAddress
        /// <summary>
        /// Public IPv4 addresses of the machine
        /// </summary>
        private string publicIPAddress;
        public virtual string PublicIPAddress
        {
            get { return this.publicIPAddress; }
            set { this.publicIPAddress = value; }
        }        
        #endregion

        #region Datacenter
        private string datacenter;
        /// <summary>
        /// Datacenter for the machine
        /// </summary>
        public virtual string Datacenter
        {
            get { return this.datacenter; }
            set { this.datacenter= value; }
        }
        #endregion

        #region HostServerType
        private HostServerType hostServerType;
        /// <summary>
        /// HostServerType for the machine
        /// </summary>
        public virtual HostServerType HostServerType
        {
            get { return this.hostServerType; }
            set { this.hostServerType = value; }
        }
        #endregion

        #region HostServerId
        private string hostServerId;
        /// <summary>
        /// HostServerId for the machine
        /// </summary>
        public string HostServerId
        {
            get { return this.hostServerId; }
            set { this.hostServerId = value; }
        }
        #endregion

        #region HostServerIpAddresses
        private string hostServerIpAddresses;
        /// <summary>
        /// HostServerIpAddresses for the machine
        /// </summary>
        public string HostServerIpAddresses
        {
            get { return this.hostServerIpAddresses; }
            set { this.hostServerIpAddresses = value; }
        }
        #endregion

        #region HostServerHostId
        private string hostServerHostId;
        /// <summary>
        /// HostServerHostId for the machine
        /// </summary>
        public string HostServerHostId
        {
            get { return this.hostServerHostId; }
            set { this.hostServerHostId= value; }
        }
        #endregion

        #region TotalStorage
        private long totalStorage;
        /// <summary>
        /// TotalStorage for the machine
        /// </summary>
        public long TotalStorage
        {
            get { return this.totalStorage; }
            set { this.totalStorage = value; }
        }
        #endregion

        #region TotalObjectsInVolume
        private long totalObjectsInVolume;
        /// <summary>
        /// TotalObjectsInVolume for the machine
        /// </summary>
        public long TotalObjectsInVolume
        {
            get { return this.totalObjectsInVolume; }
            set { this.totalObjectsInVolume = value; }
        }
        #endregion

        #region CloudAccountId
        /// <summary>
        /// CloudAccountId for the machine
        /// </summary>
        public int CloudAccountId { get; set; }
        #endregion


        #region DataServicesUrl
        /// <summary>
        /// DataServicesUrl for the machine
        /// </summary>
        public string DataServicesUrl { get; set; }
        #endregion

        #region HostServerStatus
        /// <summary>
        /// HostServerStatus for the machine
        /// </summary>
        public string HostServerStatus { get; set; }
        #endregion

        #region UserDomainId
        private int userDomainId;
        public int UserDomainId
        {
            get { return userDomainId; }
            set { userDomainId = value; }
        }
        #endregion

        #endregion

        #region Public
        public abstract string FriendlyName { get; }

        /// <summary>
        /// Default and PersonalMachine both yield a DorrevioCloudServer, so the Flavor read back
        /// from the result is DorrevioCloudServer, not the value passed in. Unknown and any unlisted
        /// flavor return null, so callers must check for null.
        /// </summary>
        public static MachineAgent Create(Flavor flavor)
        {
            switch (flavor)
            {
                case Flavor.Default:
                case Flavor.PersonalMachine:
                case Flavor.DorrevioCloudServer:
                    return new DorrevioCloudServer();
                case Flavor.DorrevioCloudDatabase:
                    return new DorrevioCloudDatabase();
                case Flavor.DorrevioCloudSite:
                    return new DorrevioCloudSite();
                case Flavor.PrivateCloud:
                    return new PrivateCloud();
                case Flavor.Dedicated:
                    return new Dedicated();
                case Flavor.Agent:
                case Flavor.LinuxSemiManaged:
                case Flavor.MSSQL:
                case Flavor.Remote:
                    return new RemoteMachineAgent(flavor);
                default:
                    return null;
            }
        }
        #endregion
    }

    /// <summary>
    /// Stands in for an agent that has been removed. Its Flavor is always Unknown, and Create never
    /// builds one.
    /// </summary>
    public class DeletedAgent : MachineAgent
    {
        #region DeleteAgent Specific Fields

        private int domainUserNameId;

        public int DomainUserNameId
        {
            get { return domainUserNameId; }
            set { domainUserNameId = value; }
        }
        private string cloudAuthToken;

        public string CloudAuthToken
        {
            get { return cloudAuthToken; }
            set { cloudAuthToken = value; }
        }

        private string userName;

        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        private string cloudServersBaseUrl;

        public string CloudServersBaseUrl
        {
            get { return cloudServersBaseUrl; }
            set { cloudServersBaseUrl = value; }
        }

        private DateTime? disabledDateUTC;

        public DateTime? DisabledDateUTC
        {
            get { return disabledDateUTC; }
            set { disabledDateUTC = value; }
        }
        #endregion

        public override Flavor Flavor
        {
            // Create returns null for Unknown, so a DeletedAgent cannot be rebuilt from its own
            // Flavor.
            get { return Flavor.Unknown; }
        }

        public override string FriendlyName
        {
            get { return base.MachineName; }
        }
    }

    /// <summary>
    /// model of a computer that belongs to a user and has backed up to the online stroage
    /// </summary>
    public class DorrevioCloudServer : MachineAgent
    {
        public override Flavor Flavor
        {
            get { return Flavor.DorrevioCloudServer; }
        }

        /// <summary>
        /// This field shadows the base field, so a value set through this type is not seen by code
        /// that reads the base backing field.
        /// </summary>
        private string publicIPAddress;
        public override string PublicIPAddress
        {
            get { return publicIPAddress;}
            set { publicIPAddress = value; }
        }

        public override string FriendlyName
        {
            get { return base.MachineName; }
        }

        /// <summary>
        /// The conversion copies only the name and region; every other property keeps its default.
        /// </summary>
        public static implicit operator DorrevioCloudServer(Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers.Response.Server legacyServer)
        {
            return new DorrevioCloudServer() { MachineName = legacyServer.Name, Datacenter = legacyServer.Region };
        }

        public static implicit operator DorrevioCloudServer(Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers.Response.Server openstackServer)
        {
            // Only the name is copied; Datacenter stays null.
            return new DorrevioCloudServer() { MachineName = openstackServer.name };
        }

        /// <summary>
        /// These auto-properties replace the base backing fields, so values set here live apart
        /// from the base class's storage.
        /// </summary>
        public override string Datacenter { get; set; }
        public override HostServerType HostServerType { get; set; }
    }

    /// <summary>
    /// model of a database that belongs to a user and has backed up to the online stroage
    /// </summary>
    public class DorrevioCloudDatabase : MachineAgent
    {
        public override Flavor Flavor
        {
            get { return Flavor.DorrevioCloudDatabase; }
        }

        /// <summary>
        /// Always true, so cached values are used whenever they exist.
        /// </summary>
        private bool useCache = true;
        public string CloudServersBaseUrl { get; set; }

        public override string FriendlyName
        {
            get
            {
                // The cache key combines the flavor and the machine name, e.g.
                // "DorrevioCloudDatabase.FriendlyName.abc" for MachineName "abc".
                string friendlyName = string.Empty;
                object fromCache = string.Empty;
                if (useCache && Caching.DorrevioCache.TryGet<object>(string.Format("{0}.FriendlyName.{1}", this.Flavor.ToString(), this.MachineName), out fromCache))
                {
                    friendlyName = (string)fromCache;
                }
                else
                {
                    // Reads the ticket of the active login, so this getter depends on a logged-in
                    // context and calls a remote service when the cache misses.
                    string token = Core.Security.LoginTicket.LoginTicketManager.GetActiveLoginTicket().CloudFilesToken;
                    string accountId = Core.Security.LoginTicket.LoginTicketManager.GetActiveLoginTicket().AccountID;

                    // Query info                    
                    DBaaS dbaasSdk = new DBaaS(token,accountId);
                    instance dbInstance = dbaasSdk.GetInstance(this.MachineName);
                    if (dbInstance != null)
                    {
                        friendlyName = dbInstance.name;
                    }

                    // The result is cached even when empty, so an instance that was not found
                    // stays "Unknown" until the cache entry is gone.
                    Caching.DorrevioCache.Insert(string.Format("{0}.FriendlyName.{1}", this.Flavor.ToString(), this.MachineName), friendlyName);
                }

                if (string.IsNullOrEmpty(friendlyName))
                {
                    // The displayed name is never null or empty.
                    friendlyName = "Unknown";
                }

                return friendlyName;
            }
        }

        /// <summary>
        /// OS, OSVersion and Architecture return constants, and their setters write base fields
        /// that these getters never read.
        /// </summary>
        public override string OS
        {
            get { return "Cloud Database"; }
        }

        public override string OSVersion
        {
            get { return ""; }
        }

        public override string Architecture
        {
            get { return ""; }
        }

        public override bool IsDisabled
        {
            get
            {
                bool isDisabled = base.IsDisabled;

                // Starts as true, so when the instance cannot be found the agent counts as
                // disabled, and that result is not cached.
                bool isInstanceDisabled = true;
                object fromCache = (object)isInstanceDisabled;

                if (useCache && Caching.DorrevioCache.TryGet<object>(string.Format("{0}.IsDisabled.{1}", this.Flavor.ToString(), this.MachineName), out fromCache))
                {
                    isInstanceDisabled = (bool)fromCache;
                }
                else
                {
                    string token = Core.Security.LoginTicket.LoginTicketManager.GetActiveLoginTicket().CloudFilesToken;
                    string accountId = Core.Security.LoginTicket.LoginTicketManager.GetActiveLoginTicket().AccountID;

                    DBaaS dbaasSdk = new DBaaS(token, accountId);
                    instance dbInstance = dbaasSdk.GetInstance(this.MachineName);
                    if (dbInstance != null)
                    {
                        // Any status other than "ACTIVE" counts as disabled.
                        isInstanceDisabled = (dbInstance.status != "ACTIVE");
                        Caching.DorrevioCache.Insert(string.Format("{0}.IsDisabled.{1}", this.Flavor.ToString(), this.MachineName), isInstanceDisabled);
                    }
                }

                // Disabled if either the stored flag or the remote instance says so.
                return isDisabled || isInstanceDisabled;
            }
        }
    }


    public class DorrevioCloudSite : MachineAgent
    {
        public override Flavor Flavor
        {
            get { return Flavor.DorrevioCloudSite; }
        }

        public override string FriendlyName
        {
            // Fixed text, the same for every site agent.
            get { return "My Cloud Site"; }
        }
    }

    /// <summary>
    /// model of a computer that belongs to a user and has backed up to the online stroage
    /// </summary>
    public class PrivateCloud : MachineAgent
    {
        public override Flavor Flavor
        {
            get { return Flavor.PrivateCloud; }
        }

        public override string FriendlyName
        {
            get { return base.MachineName; }
        }
    }

    /// <summary>
    /// model of a computer that belongs to a user and has backed up to the online stroage
    /// </summary>
    public class Dedicated : MachineAgent
    {
        public override Flavor Flavor
        {
            get { return Flavor.Dedicated; }
        }

        public override string FriendlyName
        {
            get { return base.MachineName; }
        }
    }

    /// <summary>
    /// An agent known to a row only by its id and datacenter, such as the source of a restore or
    /// activity in another data centre, or the machine of a backup configuration form (flavors
    /// Agent, LinuxSemiManaged, MSSQL and Remote).
    /// </summary>
    public class RemoteMachineAgent : MachineAgent
    {
        private readonly Flavor flavor;

        public RemoteMachineAgent(Flavor flavor)
        {
            this.flavor = flavor;
        }

        public override Flavor Flavor
        {
            get { return flavor; }
        }

        public override string FriendlyName
        {
            get { return base.MachineName; }
        }
    }
}
