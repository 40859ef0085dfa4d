/*
 * Wraps object-storage calls for one account endpoint: account and container metadata read from
 * response headers, paged object listings, container creation, emptying and deletion, and
 * temporary URL signing. Every call builds a DorrevioServiceRequest, so the auth token is chosen
 * from the active login ticket per request. The storage URL given to the constructor is the shared
 * state behind all container and object URLs. Deleting a container first empties it page by page,
 * continuing each listing from the last name seen, and checks the object count before the
 * container DELETE is sent.
 */
using log4net;
using Newtonsoft.Json;
using Dorrevio.Net.Core.Security;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Dorrevio.Net.ExternalAPIs.Gallerel
{
    //http://docs.openstack.org/api/openstack-object-storage/1.0/content/

    /// <summary>
    /// CloudFiles methods
    /// </summary>
    public partial class CloudFiles
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CloudFiles));

        /// <summary>
        /// Append format type to get back JSON response
        /// </summary>
        protected const string RESPONSE_FORMAT = "?format=json";

        /// <summary>
        /// Maximum number of object names returned per listing request
        /// </summary>
        protected const string LIMIT = "5000";

        public string CFRegion = string.Empty;
        protected string CFStorageUrl = string.Empty;
        protected string CdnManagementUrl = string.Empty;

        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="cloudFilesEndpoint">User's cloud files endpoint (region and storage url)</param>
        /// <param name="cdnManagementUrl">Cloud files CDN management url</param>
        public CloudFiles(CloudAuthEndpoint cloudFilesEndpoint, string cdnManagementUrl)
        {
            using (new ScopeLog())
            {
                // A null endpoint fails here before any field is set.
                ArgumentNullException.ThrowIfNull(cloudFilesEndpoint, nameof(cloudFilesEndpoint));
                CFRegion = cloudFilesEndpoint.Region;
                // Container and object URLs are built by appending "/name" to this value.
                CFStorageUrl = cloudFilesEndpoint.PublicURL;
                CdnManagementUrl = cdnManagementUrl;
            }
        }

        /// <summary>
        /// Gets the users account metadata from CloudFiles
        /// </summary>
        /// <returns></returns>
        public CFAccountMetaData GetCFAccountMetaData()
        {
            using (new ScopeLog())
            {
                // An account-level GET at the storage URL root; only the count headers are read
                // and the body is ignored.
                var requestUri = new Uri(CFStorageUrl);

                var request = new DorrevioServiceRequest(requestUri, HttpVerbs.GET);
                request.CreateRequest();

                // GetResponse throws a WebException on HTTP error statuses, and nothing here
                // catches it.
                using (WebResponse resp = request.WebRequest.GetResponse())
                {
                    // long.Parse throws if a header is missing or not numeric. The lambda captures
                    // resp, so it is only used inside the using block.
                    Func<string, long> parser = (s) => long.Parse(resp.Headers[s]);

                    var meta_data = new CFAccountMetaData
                    {
                        Region = CFRegion,
                        EndpointUrl = CFStorageUrl,
                        ContainerCount = parser("X-Account-Container-Count"),
                        TotalBytes = parser("X-Account-Bytes-Used"),
                        TotalObjects = parser("X-Account-Object-Count")
                    };

                    return meta_data;
                }
            }
        }

        /// <summary>
        /// Gets the users container metedata from CloudFiles
        /// </summary>
        /// <param name="containerName"></param>
        /// <param name="suppress_errors"></param>
        /// <returns></returns>
        public CFContainerMetaData GetContainerMetaData(string containerName, bool suppress_errors = true)
        {
            using (new ScopeLog())
            {
                // The container name is appended as given, with no escaping.
                var requestUri = new Uri(CFStorageUrl + "/" + containerName);

                // HEAD is enough because the metadata arrives in the headers.
                var request = new DorrevioServiceRequest(requestUri, HttpVerbs.HEAD);
                log.Debug($"Getting container meta data from {requestUri}");
                request.CreateRequest();
                try
                {
                    using (WebResponse resp = request.WebRequest.GetResponse())
                    {
                        Func<string, long> parser = (s) => long.Parse(resp.Headers[s]);

                        var meta_data = new CFContainerMetaData
                        {
                            TotalBytes = parser("X-Container-Bytes-Used"),
                            TotalObjects = parser("X-Container-Object-Count")
                        };

                        return meta_data;
                    }
                }
                catch (Exception e) when (suppress_errors)
                {
                    // With the default suppress_errors of true, any failure is logged and returns
                    // null; with false, the filter does not match and the exception propagates
                    // unchanged. Callers in this class use the default and check for null.
                    log.Error($"Couldn't get container metadata ({e.Message})");
                    log.Debug(e.Message, e);
                    return null; // and eat the exception
                }
            }
        }

        /// <summary>
        /// Gets the object details within a Cloud Files container
        /// </summary>
        /// <param name="ContainerName"></param>
        /// <returns></returns>
        public List<CFObject> GetAllObjectsInContainer(string ContainerName)
        {
            using (new ScopeLog())
            {
                // An empty marker requests the first page of the listing.
                return GetAllObjectsInContainer(ContainerName, String.Empty);
            }
        }
        /// <summary>
        /// Gets the object details within a Cloud Files container
        /// </summary>
        /// <param name="ContainerName"></param>
        /// <param name="markerObjectName"></param>
        /// <returns></returns>
        public List<CFObject> GetAllObjectsInContainer(string ContainerName, string markerObjectName )
        {
            using (new ScopeLog())
            {
                StringBuilder cfContainerUrl = null;
                // With no storage URL, nothing is requested: the method logs and returns null
                // without throwing.
                if (!string.IsNullOrEmpty(CFStorageUrl))
                {
                    if (String.IsNullOrWhiteSpace(markerObjectName))
                    {
                        cfContainerUrl = new StringBuilder(CFStorageUrl).Append("/").Append(ContainerName).Append(RESPONSE_FORMAT).Append(string.Format("&limit={0}", LIMIT));
                    }
                    else
                    {
                        cfContainerUrl = new StringBuilder(CFStorageUrl).Append("/").Append(ContainerName).Append(RESPONSE_FORMAT).Append(string.Format("&limit={0}&marker={1}", LIMIT, Uri.EscapeDataString(markerObjectName)));
                    }
                    log.Debug("Get all objects in container DorrevioServiceRequest URL : " + cfContainerUrl);
                    var objectRequest = new DorrevioServiceRequest(new Uri(cfContainerUrl.ToString()), HttpVerbs.GET);
                    objectRequest.CreateRequest();
                    // MakeRequest throws on HTTP error statuses. Any status that completes without
                    // an exception but is not 200 OK also ends in an exception below, with
                    // messages chosen for 401 and 404.
                    var cfObjects = objectRequest.MakeRequest<List<CFObject>>();

                    if (objectRequest.HttpStatusCode == HttpStatusCode.Unauthorized)
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "GET all objects in container", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, new Exception("Cannot get volume details with given credentials"));
                    if (objectRequest.HttpStatusCode == HttpStatusCode.NotFound)
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "GET All Objects in Container", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, new Exception("Cannot get volume details. Volume not found"));
                    if (objectRequest.HttpStatusCode != HttpStatusCode.OK)
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "GET All Objects", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, new Exception("Cannot get volume details. Either volume not found or improper crendentials."));
                    return cfObjects;    
                }
                else
                {
                    DorrevioException.LogException("Get All Objects in container | Cloud Files", "GET All Objects", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, new Exception("Cannot get volume details. Either CFStorageUrl value is null or empty."));
                }
                // Reached only after the empty storage URL has been logged.
                return null;
            }
        }

        /// <summary>
        /// Gets the backup vault details stored in a Cloud Files container
        /// </summary>
        /// <param name="containerName"></param>
        /// <returns></returns>
        public List<CFBackupVaultMetaData> GetBackupVaultDetails(string containerName)
        {
            using (new ScopeLog())
            {
                // The vault id is the text after the last underscore: "vault_x_9f" gives "9f", and
                // a name without an underscore is used whole.
                string[] words = containerName.Split('_'); // this splits the "containerName" around the '_' character
                string vaultUUID = words[(words.Length - 1)];
                // The object that marks a backup vault is the configured prefix followed by the
                // vault id, compared case-insensitively below.
                StringBuilder expectedObjectName = new StringBuilder(AppSetting.Settings[WEBSITE_SETTING.CF_BACKUP_OBJECT_PREFIX.ToString()]);
                expectedObjectName.Append(vaultUUID);
               
                List<CFBackupVaultMetaData> cfVaultMetaData = new List<CFBackupVaultMetaData>();

                // Only the first listing page is searched, up to LIMIT names.
                var cfObjects = GetAllObjectsInContainer(containerName);


                foreach (var obj in cfObjects)
                {
                    if (obj.Name.ToUpperInvariant().Equals(expectedObjectName.ToString().ToUpperInvariant()))
                    {
                        CFBackupVaultMetaData cfObject = new CFBackupVaultMetaData();
                        cfObject.VaultGuid = vaultUUID;
                        // The size comes from the container's byte count as a string. If the
                        // metadata call fails, VaultSize stays null. The break means at most one
                        // entry is returned.
                        CFContainerMetaData cfMetaData = GetContainerMetaData(containerName);
                        if (cfMetaData != null)
                            cfObject.VaultSize = cfMetaData.TotalBytes.ToString();
                        cfVaultMetaData.Add(cfObject);
                        break;
                    }
                }
                return cfVaultMetaData;
            }
        }

        /// <summary>
        /// Creates a new container
        /// </summary>
        /// <param name="ContainerName">Container name</param>
        public void CreateContainer(string ContainerName)
        {
            using (new ScopeLog())
            {
                if (!string.IsNullOrEmpty(CFStorageUrl))
                {
                    // The container name is appended without escaping.
                    StringBuilder cfContainerUrl = new StringBuilder(CFStorageUrl).Append("/").Append(ContainerName);

                    var request = new DorrevioServiceRequest(new Uri(cfContainerUrl.ToString()), HttpVerbs.PUT);
                    request.CreateRequest();
                    request.MakeRequest<string>();

                    if (request.HttpStatusCode == HttpStatusCode.Unauthorized)
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "Create Container", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, new Exception("Cannot create container with given credentials"));
                    // 202 Accepted is treated as the container already existing, so only 201
                    // Created passes.
                    if (request.HttpStatusCode == HttpStatusCode.Accepted)
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "Create Container", ERROR_CODE.CF_CONTAINER_ALREADY_EXISTS, ERROR_SEVERITY.HIGH, new Exception("Container " + ContainerName + " already exists"));
                    if (request.HttpStatusCode != HttpStatusCode.Created)
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "Create Container", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, new Exception("Container " + ContainerName + " could not be created (Cloud Files StatusCode Returned: " + request.HttpStatusCode.ToString() + ")"));
                }
                else
                {
                    // Reached when the storage URL is empty.
                    throw DorrevioException.LogException("Volume Manager | Cloud Files", "Create Container", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, new Exception("CF Auth Token is null"));
                }
            }
        }

        /// <summary>
        /// Deletes one listing page of objects starting after markerObjectName, then checks the
        /// container's object count. It returns false on the first failed delete (objects already
        /// deleted stay deleted) or when metadata cannot be read. It returns true when the count is
        /// zero, and otherwise recurses from the last deleted name. Example: 12,000 objects take
        /// pages of 5000, 5000 and 2000, so there are three levels of recursion.
        /// </summary>
        public bool EmptyContainer(string containerName, string markerObjectName)
        {
            using (new ScopeLog())
            {
                List<CFObject> cfObjects = GetAllObjectsInContainer(containerName, markerObjectName);
                // The listing must not be null here, since Count is read directly.
                long totalObjectsToDelete = cfObjects.Count;

                try
                {
                    int currentDeleteCount = 0;
                    foreach (var cfObject in cfObjects)
                    {
                        currentDeleteCount++;
                        var deleteProgress = $"({currentDeleteCount}/{totalObjectsToDelete})";
                        log.Debug(deleteProgress + " Deleting object: " + cfObject.Name);
                        DeleteObject(containerName, cfObject.Name);
                    }
                }
                catch (Exception e)
                {
                    DorrevioException.LogException("Volume Manager | Cloud Files", "DELETE Object", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, e);
                    return false;
                }

                // Verify if the objects are indeed deleted from the container
                CFContainerMetaData cfContainerMetaData = GetContainerMetaData(containerName);
                // Metadata that cannot be read is treated as not emptied.
                if (cfContainerMetaData == null)
                    return false;
                if (cfContainerMetaData.TotalObjects <= 0)
                    return true;

                // if objects are remaining in the container, delete once again
                // This is a becasue cloud files limit of 5000 GET of object names for container
                if ((cfContainerMetaData.TotalObjects > 0) && (cfObjects !=null) && (cfObjects.Count > 0))                    
                    return EmptyContainer(containerName, cfObjects.Last().Name); 
                
                // Reached when objects remain but this page listed none, so the method reports
                // success anyway.
                return true;
            }

        }
        /// <summary>
        /// Deletes one object of a container.
        /// </summary>
        public void DeleteObject(string containerName, string objectName)
        {
            // The object name is fully escaped: "d/a b" becomes "d%2Fa%20b", so a slash inside the
            // name cannot split the path.
            var requestUri = new Uri(CFStorageUrl + "/" + containerName + "/" + Uri.EscapeDataString(objectName));
            DorrevioServiceRequest request = new DorrevioServiceRequest(requestUri, HttpVerbs.DELETE);
            request.CreateRequest();
            request.MakeRequest<string>();
            // 404 is accepted so that objects which are already gone do not fail the emptying
            // loop.
            if (request.HttpStatusCode != HttpStatusCode.NoContent && request.HttpStatusCode != HttpStatusCode.NotFound)
                throw new Exception("Cannot delete object " + objectName + ": " + request.HttpStatusCode);
        }
        /// <summary>
        /// Deletes a given container
        /// </summary>
        /// <param name="containerName">containerName to be deleted</param>
        /// <returns>true if deleted successfully</returns>
        public bool DeleteContainer(string containerName)
        {
            using (new ScopeLog())
            {
                bool isContainerEmptied = false;
                if (!string.IsNullOrEmpty(CFStorageUrl))
                {
                    // Before deleting container, delete all the container objects
                    // objects in containers must be deleted before a container is deleted
                    isContainerEmptied = EmptyContainer(containerName, string.Empty);

                    CFContainerMetaData cfContainerMetaData = GetContainerMetaData(containerName);
                    if (cfContainerMetaData != null && cfContainerMetaData.TotalObjects == 0)
                        isContainerEmptied = true;

                    if (isContainerEmptied)
                    {
                        StringBuilder containerUrl = new StringBuilder(CFStorageUrl).Append("/").Append(containerName);
                        var requestUri = new Uri(containerUrl.ToString());
                        log.Debug("Dorrevio service request to delete container URL : " + requestUri);
                        DorrevioServiceRequest request = new DorrevioServiceRequest(requestUri, HttpVerbs.DELETE);
                        request.CreateRequest();
                        request.MakeRequest<string>();

                        // Only 204 No Content counts as a successful container delete.
                        if (request.HttpStatusCode != HttpStatusCode.NoContent)
                        {
                            DorrevioException.LogException("Volume Manager | Cloud Files", "DELETE Container", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, new Exception("Cannot delete container with given credentials"));
                            return false;
                        }

                        return true;
                    }
                    else
                    {
                        DorrevioException.LogException("Volume Manager | Cloud Files", "DELETE Container", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, new Exception("cannot empty container"));
                        return false;

                    }
                }

                // Reached only when the storage URL is empty.
                throw DorrevioException.LogException("Volume Manager | Cloud Files", "DELETE Container", ERROR_CODE.CF_OTHER_ERROR, ERROR_SEVERITY.HIGH, new Exception("CF Auth Token is null"));
            }
        }
        /// <summary>
        /// Converts the input URL into a Temporary URL that can be used in APPs to start the download from CF
        /// </summary>
        public static string CreateTempUrl(string HttpMethod, Uri FilePath, long Expires, string AccountKey)
        {
            using (new ScopeLog())
            {
                // Signs "METHOD\nexpires\npath" with HMAC-SHA1 keyed by the account key. Example:
                // "get", 100 and path /v1/a/c/o sign "GET\n100\n/v1/a/c/o". The host and query are
                // not part of the signature.
                string sSignature = Hashing.HMAC_SHA1Hash(String.Format("{0}\n{1}\n{2}", HttpMethod.ToUpper(), Expires.ToString(), FilePath.AbsolutePath), AccountKey);
                // The signature and expiry are appended as query parameters to the absolute URI.
                return String.Format("{0}?temp_url_sig={1}&temp_url_expires={2}", FilePath.AbsoluteUri, sSignature, Expires);
            }
        }
    }
}
