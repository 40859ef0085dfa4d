/*
 * Wraps one Cloud Files storage endpoint: account and container metadata from response headers,
 * paged object listings, container creation, emptying and deletion, and signed temporary URLs.
 * Every call builds a DorrevioServiceRequest against CFStorageUrl, so each request carries the
 * impersonation-aware token chosen when CreateRequest runs. DeleteContainer relies on
 * EmptyContainer, which pages through GetAllObjectsInContainer and re-reads the object count with
 * GetContainerMetaData until the container reports no objects. The small classes at the end are
 * the data shapes these calls return.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Dorrevio.Net.Core.Security;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using System.Linq;

namespace Dorrevio.Net.ExternalAPIs.Gallerel
{

    public partial class CloudFiles
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CloudFiles));
        /// <summary>
        /// The listing query string starts with this value, so the limit and marker parameters are
        /// appended with "&amp;".
        /// </summary>
        protected const string RESPONSE_FORMAT = "?format=json";
        /// <summary>
        /// This is the page size requested for each listing call, so containers larger than this
        /// need the marker to be read in several pages.
        /// </summary>
        protected const string LIMIT = "5000";
        public string CFRegion = string.Empty;
        /// <summary>
        /// This is the base URL for every request, taken from the endpoint's PublicURL. Container
        /// names are appended to it after a "/".
        /// </summary>
        protected string CFStorageUrl = string.Empty;
        protected string CdnManagementUrl = string.Empty;

        public CloudFiles(CloudAuthEndpoint cloudFilesEndpoint, string cdnManagementUrl)
        {
            using (new ScopeLog())
            {
                // A null endpoint fails here with ArgumentNullException, before any field is set.
                // A null PublicURL is only caught later, by the String.IsNullOrEmpty checks.
                ArgumentNullException.ThrowIfNull(cloudFilesEndpoint, nameof(cloudFilesEndpoint));
                this.CFRegion = cloudFilesEndpoint.Region;
                this.CFStorageUrl = cloudFilesEndpoint.PublicURL;
                this.CdnManagementUrl = cdnManagementUrl;

            }
        }

        public CFAccountMetaData GetCFAccountMetaData()
        {
            using (new ScopeLog())
            {
                Uri uri = new Uri(CFStorageUrl);

                var ServiceRequest = new DorrevioServiceRequest(uri, HttpVerbs.GET);
                ServiceRequest.CreateRequest();

                // The response is read with GetResponse directly rather than MakeRequest, so
                // HttpStatusCode and ResponseBody on the request object are not filled in. Any
                // HTTP error surfaces as a plain WebException.
                using (WebResponse resp = ServiceRequest.WebRequest.GetResponse())
                {
                    // Each header is parsed with Int64.Parse, so a missing or non-numeric header
                    // throws instead of yielding zero. The lambda runs inside the using block,
                    // while the response is still open.
                    Func<string, long> ExtractAccountData = (s) => { return Int64.Parse(resp.Headers[s]); };
                    return new CFAccountMetaData()
                    {
                        Region = CFRegion,
                        EndpointUrl = CFStorageUrl,
                        ContainerCount = ExtractAccountData("X-Account-Container-Count"),
                        TotalBytes = ExtractAccountData("X-Account-Bytes-Used"),
                        TotalObjects = ExtractAccountData("X-Account-Object-Count")
                    };
                }
            }
        }

        public CFContainerMetaData GetContainerMetaData(string containerName, bool suppress_errors = true)
        {
            using (new ScopeLog())
            {
                Uri uri = new Uri(CFStorageUrl + "/" + containerName);

                // HEAD returns only the container's headers, which are all this method needs.
                var ServiceRequest = new DorrevioServiceRequest(uri, HttpVerbs.HEAD);
                log.Debug($"Getting container meta data from {uri}");
                // CreateRequest sits outside the try block, so a failure while resolving the token
                // propagates even when suppress_errors is true.
                ServiceRequest.CreateRequest();

                try {
                    using (WebResponse resp = ServiceRequest.WebRequest.GetResponse()) 
                    {
                        Func<string, long> ExtractContainerData = (s) => { return Int64.Parse(resp.Headers[s]); };
                        return new CFContainerMetaData()
                        {
                            TotalBytes = ExtractContainerData("X-Container-Bytes-Used"),
                            TotalObjects = ExtractContainerData("X-Container-Object-Count")
                        };
                    }
                } catch(Exception e) when (suppress_errors) {
                    // With suppress_errors true, any failure, including a bad header value,
                    // becomes a logged null. Callers treat null as "size unknown" or "not
                    // confirmed empty".
                    log.Error($"Couldn't get container metadata ({e.Message})");
                    log.Debug(e.Message, e);
                    return null;
                }
            }
        }

        public List<CFObject> GetAllObjectsInContainer(string ContainerName)
        {
            using (new ScopeLog())
            {
                // An empty marker starts the listing from the beginning of the container.
                return GetAllObjectsInContainer(ContainerName, string.Empty);
            }
        }

        public List<CFObject> GetAllObjectsInContainer(string ContainerName, string markerObjectName)
        {
            using (new ScopeLog())
            {
                StringBuilder sb = null;
                // With no storage URL, nothing is requested; the error is logged and the method
                // returns null rather than throwing.
                if (!String.IsNullOrEmpty(CFStorageUrl))
                {
                    // For example, container "vault_1" with marker "a b" gives
                    // "{CFStorageUrl}/vault_1?format=json&limit=5000&marker=a%20b". The marker is
                    // escaped so spaces and reserved characters in object names survive the query
                    // string.
                    if (String.IsNullOrWhiteSpace(markerObjectName))
                    {
                        sb = new StringBuilder(CFStorageUrl).
                            Append("/").
                            Append(ContainerName).
                            Append(RESPONSE_FORMAT).
                            Append(string.Format("&limit={0}", LIMIT));
                    }
                    else
                    {
                        sb = new StringBuilder(CFStorageUrl).
                            Append("/").
                            Append(ContainerName).
                            Append(RESPONSE_FORMAT).
                            Append(string.Format("&limit={0}&marker={1}", LIMIT, Uri.EscapeDataString(markerObjectName)));
                    }

                    log.Debug("Get all objects in container DorrevioServiceRequest URL : " + sb);

                    var CloudServiceRequest = new DorrevioServiceRequest(new Uri(sb.ToString()), HttpVerbs.GET);
                    CloudServiceRequest.CreateRequest();

                    // The JSON array of object entries is deserialized into CFObject items;
                    // MakeRequest fills in HttpStatusCode, which the checks below read.
                    List<CFObject> resp = CloudServiceRequest.MakeRequest<List<CFObject>>();

                    // These status checks only run when MakeRequest returned without throwing.
                    // Each non-OK status is logged and thrown as a fatal DorrevioException.
                    if (CloudServiceRequest.HttpStatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "GET all objects in container", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, new Exception("Cannot get volume details with given credentials"));
                    }
                    else if (CloudServiceRequest.HttpStatusCode == HttpStatusCode.NotFound)
                    {
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "GET All Objects in Container", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, new Exception("Cannot get volume details. Volume not found"));
                    }
                    else if (CloudServiceRequest.HttpStatusCode != HttpStatusCode.OK)
                    {
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "GET All Objects", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, new Exception("Cannot get volume details. Either volume not found or improper crendentials."));
                    }

                    CloudServiceRequest = null;
                    return resp;
                }
                else
                {
                    // The logged exception is not thrown here, so control falls through to the
                    // null return below.
                    DorrevioException.LogException("Get All Objects in container | Cloud Files", "GET All Objects", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, new Exception("Cannot get volume details. Either CFStorageUrl value is null or empty."));
                }
                return null;
            }
        }

        public List<CFBackupVaultMetaData> GetBackupVaultDetails(string containerName)
        {
            using (new ScopeLog())
            {
                // The vault id is the text after the last underscore: "vault_ab12" gives "ab12". A
                // name with no underscore gives the whole name.
                string[] arry = containerName.Split('_');
                string guid = arry[arry.Length - 1];

                string filter = AppSetting.Settings[WEBSITE_SETTING.BACKUP_VAULT_SETTINGS_FILE_PATH.ToString()];

                // The expected object name is the configured path prefix with the vault id
                // appended directly, without any separator.
                StringBuilder sbPath = new StringBuilder(filter);
                sbPath.Append(guid);
                List<CFBackupVaultMetaData> backupVaults = new List<CFBackupVaultMetaData>();

                List<CFObject> lstObjects = GetAllObjectsInContainer(containerName);
                foreach (var item in lstObjects)
                {
                    // Names are compared case-insensitively. Only the first match is used because
                    // of the break, so the result holds zero or one vault.
                    if (item.Name.ToUpperInvariant().Equals(sbPath.ToString().ToUpperInvariant()))
                    {
                        CFBackupVaultMetaData VaultData = new CFBackupVaultMetaData();
                        VaultData.VaultGuid = guid;
                        // The vault size is the whole container's byte count. VaultSize stays null
                        // when the metadata lookup fails.
                        CFContainerMetaData cm = GetContainerMetaData(containerName);
                        if (cm != null) VaultData.VaultSize = cm.TotalBytes.ToString();
                        backupVaults.Add(VaultData);
                        break;
                    }
                }

                return backupVaults;
            }
        }

        public void CreateContainer(string ContainerName)
        {
            using (new ScopeLog())
            {
                if (!String.IsNullOrEmpty(CFStorageUrl))
                {
                    StringBuilder sb = new StringBuilder(CFStorageUrl).
                        Append("/").
                        Append(ContainerName);

                    Uri uri = new Uri(sb.ToString());

                    var ServiceRequest = new DorrevioServiceRequest(uri, HttpVerbs.PUT);
                    ServiceRequest.CreateRequest();
                    // The PUT carries an empty body; only the status code set by MakeRequest
                    // matters.
                    string responseBody = ServiceRequest.MakeRequest<string>();

                    if (ServiceRequest.HttpStatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "Create Container", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, new Exception("Cannot create container with given credentials"));
                    }
                    else if (ServiceRequest.HttpStatusCode == HttpStatusCode.Accepted)
                    {
                        // A 202 from the PUT is reported as the container already existing, and
                        // only 201 Created counts as success.
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "Create Container", ERROR_CODE.VOLUMES_RESPONSE_ERROR, ERROR_SEVERITY.FATAL, new Exception("Container " + ContainerName + " already exists"));
                    }
                    else if (ServiceRequest.HttpStatusCode != HttpStatusCode.Created)
                    {
                        throw DorrevioException.LogException("Volume Manager | Cloud Files", "Create Container", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, new Exception("Container " + ContainerName + " could not be created (Cloud Files StatusCode Returned: " + ServiceRequest.HttpStatusCode.ToString() + ")"));
                    }
                }
                else
                {
                    // This branch is reached when CFStorageUrl is empty, despite the message text.
                    throw DorrevioException.LogException("Volume Manager | Cloud Files", "Create Container", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, new Exception("CF Auth Token is null"));
                }
            }
        }

        public bool EmptyContainer(string containerName, string markerObjectName)
        {
            using (new ScopeLog())
            {
                // Each pass reads one page of up to LIMIT names, starting after markerObjectName.
                List<CFObject> lstObjects = GetAllObjectsInContainer(containerName, markerObjectName);
                int objectsCount = lstObjects.Count;
                // The first failed delete stops the loop; the objects already deleted stay
                // deleted, and the method returns false.
                try
                {
                    int i = 0;
                    foreach (CFObject oObject in lstObjects)
                    {
                        i++;
                        string counter = $"({i}/{objectsCount})";
                        log.Debug(counter + " Deleting object: " + oObject.Name);
                        // Objects are passed to DeleteObject one at a time, in listing order.
                        DeleteObject(containerName, oObject.Name);
                    }
                }
                catch (Exception ex)
                {
                    DorrevioException.LogException("Volume Manager | Cloud Files", "DELETE Object", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, ex);
                    return false;
                }

                // The count is re-read from the server rather than inferred from the page, because
                // a page holds at most LIMIT names.
                CFContainerMetaData objectCount = GetContainerMetaData(containerName);
                if (objectCount == null)
                {
                    return false;
                }
                // A count of zero or less ends the recursion with success.
                if (objectCount.TotalObjects <= 0)
                {
                    return true;
                }
                else if (objectCount.TotalObjects > 0)
                {
                    // If objects remain and this page was non-empty, the method recurses with the
                    // last name on the page as the new marker. With 12000 objects, three passes
                    // delete 5000, 5000 and 2000, and then the count reads zero.
                    if (lstObjects != null && lstObjects.Count > 0)
                    {
						return EmptyContainer(containerName, lstObjects.Last().Name);
                    }
                }
                // This is reached when objects are still reported but the page just read was
                // empty; the method then returns true without another pass.
                return true;
            }
        }

        public bool DeleteContainer(string containerName)
        {
            using (new ScopeLog())
            {
                bool isDeleteContainerSuccess = false;
                if (!String.IsNullOrEmpty(CFStorageUrl))
                {
                    // Emptying always starts from the beginning of the container, with no marker.
                    isDeleteContainerSuccess = EmptyContainer(containerName, string.Empty);

                    CFContainerMetaData objectCount = GetContainerMetaData(containerName);
                    // A confirmed zero count overrides a false result from EmptyContainer, so an
                    // earlier delete failure does not block removal if the container ended up
                    // empty.
                    if (objectCount != null && objectCount.TotalObjects == 0)
                    {
                        isDeleteContainerSuccess = true;
                    }

                    if (isDeleteContainerSuccess)
                    {
                        StringBuilder sb = new StringBuilder(CFStorageUrl).
                            Append("/").
                            Append(containerName);

                        Uri uri = new Uri(sb.ToString());
                        log.Debug("Dorrevio service request to delete container URL : " + uri);

                        var ServiceRequest = new DorrevioServiceRequest(uri, HttpVerbs.DELETE);
                        ServiceRequest.CreateRequest();
                        string responseBody = ServiceRequest.MakeRequest<string>();

                        // Only 204 No Content is treated as success; any other status that
                        // MakeRequest returns without throwing is logged, and false is returned.
                        if (ServiceRequest.HttpStatusCode != HttpStatusCode.NoContent)
                        {
                            DorrevioException.LogException("Volume Manager | Cloud Files", "DELETE Container", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, new Exception("Cannot delete container with given credentials"));
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        DorrevioException.LogException("Volume Manager | Cloud Files", "DELETE Container", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, new Exception("cannot empty container"));
                        return false;
                    }
                }
                else
                {
                    // Unlike GetAllObjectsInContainer, an empty storage URL here throws rather
                    // than returning a value.
                    throw DorrevioException.LogException("Volume Manager | Cloud Files", "DELETE Container", ERROR_CODE.VOLUMES_CREDENTIALS_ERROR, ERROR_SEVERITY.FATAL, new Exception("CF Auth Token is null"));
                }
            }
        }

        /// <summary>
        /// Builds a time-limited URL by signing the method, expiry and object path with the account
        /// key.
        /// </summary>
        public static string CreateTempUrl(string HttpMethod, Uri FilePath, long Expires, string AccountKey)
        {
            using (new ScopeLog())
            {
                // For example, method "get", Expires 12345 and path "/v1/acct/cont/obj" give the
                // signed string "GET\n12345\n/v1/acct/cont/obj". The method is upper-cased, and
                // the path excludes host and query.
                string TempUrlRequest = string.Format("{0}\n{1}\n{2}", HttpMethod.ToUpper(), Expires.ToString(), FilePath.AbsolutePath);
                string Signature = Hashing.HMAC_SHA1Hash(TempUrlRequest, AccountKey);
                // The signature and the same expiry value are appended as query parameters to the
                // full URI.
                string TempUrl = string.Format("{0}?temp_url_sig={1}&temp_url_expires={2}", FilePath.AbsoluteUri, Signature, Expires);
                return TempUrl;
            }
        }
    }

    public class Container
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public long Count { get; set; }
        /// <summary>
        /// The id is the text after the last underscore, so "vault_ab12" shows as "ab12". Name must
        /// be non-null, or reading Id throws.
        /// </summary>
        public string Id { get => Name.Split("_").Last(); }

        public override string ToString()
        {
            return $"{Id} ({Count} objects, {Size} bytes)";
        }
    }

    [Serializable]
    public class CFAccountMetaData
    {
        public long ContainerCount { get; set; }
        public long TotalBytes { get; set; }
        public long TotalObjects { get; set; }
        public string EndpointUrl { get; set; }
        public string Region { get; set; }
    }

    [Serializable]
    public class CFContainerMetaData
    {
        public long TotalBytes { get; set; }
        public long TotalObjects { get; set; }
    }

    [Serializable]
    public class CFBackupVaultMetaData
    {
        public string VaultGuid { get; set; }
        public string VaultSize { get; set; }
    }

    /// <summary>
    /// Property names such as Content_Type and Last_Modified match the JSON keys of the container
    /// listing, so JsonConvert can bind them without attributes.
    /// </summary>
    [Serializable]
    public class CFObject
    {
        public string Name { get; set; }
        public string Hash { get; set; }
        public long Bytes { get; set; }
        public string Content_Type { get; set; }
        public string Last_Modified { get; set; }
    }
}
