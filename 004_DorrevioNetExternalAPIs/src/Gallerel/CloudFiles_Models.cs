using System;
using System.Linq;

namespace Dorrevio.Net.ExternalAPIs.Gallerel
{
    /// <summary>
    /// Cloud files container object
    /// </summary>
    public class Container
    {
        /// <summary>
        /// Container name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Container size in bytes
        /// </summary>
        public Int64 Size { get; set; }

        /// <summary>
        /// Number of files in this container
        /// </summary>
        public Int64 Count { get; set; }

        /// <summary>
        /// ID
        /// </summary>
        public string Id
        {
            get { return Name.Split("_").Last(); }
        }

        public override string ToString()
        {
            return $"{Id} ({Count} objects, {Size} bytes)";
        }
    }

    /// <summary>
    /// Cloud files account metedata
    /// </summary>
    [Serializable()]
    public class CFAccountMetaData
    {
        /// <summary>
        /// Number of containers attached to this account
        /// </summary>
        public long ContainerCount { get; set; }

        /// <summary>
        /// Number of bytes consumed by this account
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// Total number of objects in this account
        /// </summary>
        public long TotalObjects { get; set; }

        /// <summary>
        /// The endpont url to Cloud Files where this account resides
        /// </summary>
        public string EndpointUrl { get; set; }

        /// <summary>
        /// The our 3 letter region designator for this account
        /// </summary>
        public string Region { get; set; }
    }

    /// <summary>
    /// Cloud files container metedata
    /// </summary>
    [Serializable()]
    public class CFContainerMetaData
    {
        /// <summary>
        /// Number of bytes consumed by this container
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// Total number of objects in this container
        /// </summary>
        public long TotalObjects { get; set; }
    }


    /// <summary>
    /// Cloud files backup vault metedata
    /// </summary>
    [Serializable()]
    public class CFBackupVaultMetaData
    {
        /// <summary>
        /// VaultId - backup vault UUID
        /// </summary>
        public string VaultGuid { get; set; }

        /// <summary>
        /// Number of bytes consumed by this vault's container
        /// </summary>
        public string VaultSize { get; set; }
    }

    /// <summary>
    /// Cloud files object metadata
    /// </summary>
    [Serializable()]
    public class CFObject
    {
        /// <summary>
        /// Object name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Object hash value
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Number of bytes in this object
        /// </summary>
        public long Bytes { get; set; }

        /// <summary>
        /// Content type
        /// </summary>
        public string Content_Type { get; set; }

        /// <summary>
        /// Last modified date
        /// </summary>
        public string Last_Modified { get; set; }
    }
}
