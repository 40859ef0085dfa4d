/*
 * Defines the models that the web layer binds from requests, checks with DataAnnotations
 * attributes (messages mostly drawn from the ValidationMessages resources) and returns in
 * responses. Almost every class carries static cast operators that build a new domain object
 * (MachineAgent, AgentCredentials, ChangeVolumePassword, RequestLog, RSAPublicKey and others) from
 * the bound values, or build the view model from a domain object for output. Most conversions copy
 * only some members, so a round trip can drop data. RequestLogViewModel is the one model built
 * straight from an HttpContext: it gathers timing, request data and agent headers, with sensitive
 * headers and all cookie values masked, and then converts to RequestLog.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Models.Security.Authentication;

using Dorrevio.Net.Utility;

using Dorrevio.Net.Validation;

using Dorrevio.Net.ViewModels.Authentication;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// Login credentials sent by an agent; validation needs Username, AgentPassword and
    /// AgentVersion, while ServiceNetId and IpAddresses are optional.
    /// </summary>
    [Serializable]
    public class AgentAuthViewModel : ViewModelBase, IAuthCredentials
    {
        [Required(ErrorMessageResourceName = "UsernameRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string Username { get; set; }

        [Required(ErrorMessageResourceName = "PasswordRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string AgentPassword { get; set; }

        [Required(ErrorMessageResourceName = "AgentVersionRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string AgentVersion { get; set; }

        public string ServiceNetId { get; set; }

        /// <summary>
        /// Worked out again from ServiceNetId through DorrevioUtil.GetRegionFromDC on every read
        /// and never stored, so it follows any later change to ServiceNetId.
        /// </summary>
        public string Region
        {
            get { return DorrevioUtil.GetRegionFromDC(ServiceNetId); }
        }

        public IpAddresses IpAddresses { get; set; }

        /// <summary>
        /// Only the username and secret cross in either direction, with AgentPassword mapped to
        /// AgentKey. AgentVersion, ServiceNetId, IpAddresses and AuthenticationErrorMessage are not
        /// carried, so a model built from AgentCredentials has them null and would fail the
        /// AgentVersion Required check.
        /// </summary>
        public static explicit operator AgentCredentials(AgentAuthViewModel cred)
        {
            return new AgentCredentials { Username = cred.Username, AgentKey = cred.AgentPassword };
        }
        public static explicit operator AgentAuthViewModel(AgentCredentials cred)
        {
            return new AgentAuthViewModel { Username = cred.Username, AgentPassword = cred.AgentKey };
        }

        /// <summary>
        /// Set by the caller for display; neither conversion operator reads or writes it.
        /// </summary>
        public string AuthenticationErrorMessage { get; set; }
    }

    /// <summary>
    /// Describes the machine an agent runs on; every text field is required and capped at 255
    /// characters, and the model converts implicitly into a MachineAgent.
    /// </summary>
    [Serializable]
    public class AgentAuthHeaderViewModel : ViewModelBase
    {
        /// <summary>
        /// The length messages are literal English text, while the required messages come from
        /// resources.
        /// </summary>
        [Required(ErrorMessageResourceName = "MachineNameRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [StringLength(255, ErrorMessage = "The Machine Name cannot exceed 255 characters.")]
        [DataType(DataType.Text)]
        public string MachineName { get; set; }

        [Required(ErrorMessageResourceName = "MachineArchitectureRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [StringLength(255, ErrorMessage = "The Machine Architecture cannot exceed 255 characters.")]
        [DataType(DataType.Text)]
        public string Architecture { get; set; }

        [Required(ErrorMessageResourceName = "MachineOSRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [StringLength(255, ErrorMessage = "The Machine OS cannot exceed 255 characters.")]
        [DataType(DataType.Text)]
        public string OS { get; set; }

        [Required(ErrorMessageResourceName = "MachineOSVersionRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [StringLength(255, ErrorMessage = "The Machine OS Version cannot exceed 255 characters.")]
        [DataType(DataType.Text)]
        public string OSVersion { get; set; }

        /// <summary>
        /// Unlike the four machine fields, AgentVersion has no length cap.
        /// </summary>
        [Required(ErrorMessageResourceName = "AgentVersionRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string AgentVersion { get; set; }

        /// <summary>
        /// Not validated; its value only decides which MachineAgent instance Create returns.
        /// </summary>
        public Flavor AgentFlavor { get; set; }

        /// <summary>
        /// Being implicit, the conversion runs whenever this model is assigned to a MachineAgent.
        /// The target object comes from MachineAgent.Create with the flavor, and the five strings
        /// are then copied onto it, so any values Create set for those properties are overwritten.
        /// </summary>
        public static implicit operator MachineAgent(AgentAuthHeaderViewModel machineAgentViewModel)
        {
            MachineAgent machine = MachineAgent.Create(machineAgentViewModel.AgentFlavor);
            machine.MachineName = machineAgentViewModel.MachineName;
            machine.Architecture = machineAgentViewModel.Architecture;
            machine.OS = machineAgentViewModel.OS;
            machine.OSVersion = machineAgentViewModel.OSVersion;
            machine.AgentVersion = machineAgentViewModel.AgentVersion;
            return machine;
        }
    }

    public class BackupConfigurationEnableViewModel : ViewModelBase
    {
        /// <summary>
        /// Because a bool can never be null, a missing value would bind to false; the custom
        /// BooleanRequired attribute is what checks that the flag was set.
        /// </summary>
        [BooleanRequired(ErrorMessage = "Enable flag must be set to true or false")]
        public bool Enable { get; set; }
    }

    public class BackupStartActionViewModel
    {
        /// <summary>
        /// Required alone never fails on a non-nullable int, since an absent value binds to 0. The
        /// Range of 1 to Int32.MaxValue is what rejects that 0, as well as negative ids.
        /// </summary>
        [Required]
        [Range(1, Int32.MaxValue)]
        public int BackupConfigurationId { get; set; }

    }

    public class BackupActionViewModel
    {
        /// <summary>
        /// Same id rule as the start action: 0 or negative fails the Range check.
        /// </summary>
        [Required]
        [Range(1, Int32.MaxValue)]
        public int BackupId { get; set; }
    }

    /// <summary>
    /// Flattened, display-ready view of a Backup, built only through the explicit cast from Backup.
    /// </summary>
    public class BackupViewModel : ViewModelBase
    {
        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string CurrentState { get; set; }
        public string BackupConfigurationName { get; set; }
        public int MachineAgentId { get; set; }
        public string MachineName { get; set; }
        public string Datacenter { get; set; }
        public string BackupDatacenter { get; set; }
        public DateTime StateChangeTime { get; set; }
        public bool IsEncrypted { get; set; }
        public RSAPublicKeyPair EncryptionKey { get; set; }

        public static explicit operator BackupViewModel(Backup model)
        {

            // model.SourceMachine must be non-null because four fields read from it. CurrentState
            // becomes the enum member's name. BackupDatacenter is the StorageLocation name when
            // the nullable value is set and an empty string otherwise, never null. The
            // EncryptionKey cast uses a conversion to RSAPublicKeyPair, like the implicit one from
            // RSAPublicKey defined below.
            BackupViewModel backupViewModel = new BackupViewModel
            {
                BackupId = model.ID,
                BackupConfigurationId = model.BackupConfigurationId,
                CurrentState = model.CurrentState.ToString(),
                BackupConfigurationName = model.BackupConfigurationName,
                MachineAgentId = model.SourceMachine.ID,
                MachineName = model.SourceMachine.FriendlyName,
                Datacenter = model.SourceMachine.Datacenter,
                BackupDatacenter = model.SourceMachine.StorageLocation.HasValue ? ((StorageLocation)model.SourceMachine.StorageLocation).ToString() : string.Empty,
                StateChangeTime = model.StateChangeTime,
                IsEncrypted = model.IsEncrypted,
                EncryptionKey = (RSAPublicKeyPair)model.EncryptionKey,
            };

            // A new object is returned on every cast; nothing is cached.
            return backupViewModel;
        }
    }

    public class BrowseFilesViewModel
    {
        /// <summary>
        /// Both ids must be at least 1, so an omitted value that binds to 0 is rejected with the
        /// message given here.
        /// </summary>
        [Required]
        [Range(1, Int32.MaxValue, ErrorMessage = "Please provide a valid id for the item to browse (eg system or backup) ")]
        public int EntityId { get; set; }

        [Required]
        [Range(1, Int32.MaxValue, ErrorMessage = "Please provide a valid id for the system to browse.")]
        public int MachineAgentId { get; set; }

        /// <summary>
        /// These three strings carry no validation and may arrive null or empty.
        /// </summary>
        public string Pattern { get; set; }
        public string EncryptedPassword { get; set; }
        public string SourceDatacenter { get; set; }
    }

    /// <summary>
    /// Request to replace a machine's volume password, with the old and new values given as
    /// encrypted hex tokens.
    /// </summary>
    [Serializable]
    public class ChangeVolumePasswordViewModel
    {
        /// <summary>
        /// Required cannot fail on an int, so an omitted MachineAgentId binds to 0 and still
        /// validates; the same holds for the int ids of the other volume password models.
        /// </summary>
        [Required()]
        public int MachineAgentId { get; set; }

        /// <summary>
        /// Both hex fields must match the VolumePasswordTokenFormat expression held in the
        /// ValidationExpressions resources. A value that is present but malformed fails with the
        /// resource message of the same name.
        /// </summary>
        [Required()]
        [RegexValidator(RegularExpressionResourceName = "VolumePasswordTokenFormat",
            RegularExpressionResourceType = typeof(ValidationExpressions),
            ErrorMessageResourceName = "VolumePasswordTokenFormat",
            ErrorMessageResourceType = typeof(ValidationMessages))]
        public string OldEncryptedPasswordHex { get; set; }

        [Required]
        [RegexValidator(RegularExpressionResourceName = "VolumePasswordTokenFormat",
            RegularExpressionResourceType = typeof(ValidationExpressions),
            ErrorMessageResourceName = "VolumePasswordTokenFormat",
            ErrorMessageResourceType = typeof(ValidationMessages))]
        public string NewEncryptedPasswordHex { get; set; }

        /// <summary>
        /// Only the two hex tokens are copied; MachineAgentId is not part of ChangeVolumePassword
        /// and must be taken from this model separately.
        /// </summary>
        public static implicit operator ChangeVolumePassword(ChangeVolumePasswordViewModel changeVolumePasswordViewModel)
        {
            return new ChangeVolumePassword
            {
                OldEncryptedPasswordHex = changeVolumePasswordViewModel.OldEncryptedPasswordHex,
                NewEncryptedPasswordHex = changeVolumePasswordViewModel.NewEncryptedPasswordHex
            };
        }
    }

    [Serializable]
    public class CreateVolumePasswordViewModel
    {
        [Required()]
        public int MachineAgentId { get; set; }

        [Required()]
        [RegexValidator(RegularExpressionResourceName = "VolumePasswordTokenFormat",
            RegularExpressionResourceType = typeof(ValidationExpressions),
            ErrorMessageResourceName = "VolumePasswordTokenFormat",
            ErrorMessageResourceType = typeof(ValidationMessages))]
        public string EncryptedPasswordHex { get; set; }

        /// <summary>
        /// As with the change request, only the token is carried across and MachineAgentId stays on
        /// the view model.
        /// </summary>
        public static implicit operator CreateVolumePassword(CreateVolumePasswordViewModel createVolumePasswordViewModel)
        {
            return new CreateVolumePassword
            {
                EncryptedPasswordHex = createVolumePasswordViewModel.EncryptedPasswordHex
            };
        }
    }

    public class ErrorViewModel
    {
        public string ExceptionId { get; set; }
    }

    /// <summary>
    /// Captures one HTTP request and its response for logging. It is filled either by object
    /// initializer or from an HttpContext, and converts implicitly into a RequestLog.
    /// </summary>
    public class RequestLogViewModel : ViewModelBase
    {
        /// <summary>
        /// Each collection entry becomes one line such as {"Accept": "text/html"} followed by CRLF;
        /// the doubled braces are literal braces in string.Format. Values are inserted as they are.
        /// </summary>
        private const string LOG_COLLECTION_FORMAT = "{{\"{0}\": \"{1}\"}}\r\n";

        public int RequestLogId { get; set; }
        public DateTime RequestTS { get; set; }
        public DateTime ResponseTS { get; set; }
        public string RequestGUID { get; set; }
        public double ElapsedTimeMS { get; set; }
        public int ResponseStatusCode { get; set; }
        public string ResponseStatusDescription { get; set; }
        public string AuditName { get; set; }
        public string Server { get; set; }
        public string Site { get; set; }
        public string ApplicationPath { get; set; }
        public string HttpMethod { get; set; }
        public string Path { get; set; }
        public string PathInfo { get; set; }
        public string PhysicalPath { get; set; }
        public string RawUrl { get; set; }
        public string Url { get; set; }
        public string UserAgent { get; set; }
        public int? ContentLength { get; set; }
        public string ContentType { get; set; }
        public string ContentEncoding { get; set; }
        public string QueryString { get; set; }
        public string RequestBody { get; set; }
        public string Browser { get; set; }
        public string Headers { get; set; }
        public string Cookies { get; set; }
        public string Form { get; set; }
        public string Items { get; set; }
        public string Params { get; set; }
        public bool IsAuthenticated { get; set; }
        public bool IsSecureConnection { get; set; }
        public string ServerVariables { get; set; }
        public string UrlReferrer { get; set; }
        public string UserHostAddress { get; set; }
        public string UserHostName { get; set; }
        public string UserLanguages { get; set; }
        public string LUB { get; set; }
        public string AgentOperatingSystem { get; set; }
        public string AgentOperatingSystemVersion { get; set; }
        public string AgentBuildHash { get; set; }
        public string AgentBuildDate { get; set; }
        public string AgentVersion { get; set; }
        public string AgentMachineName { get; set; }
        public string AgentTimeOffSet { get; set; }
        public string APIGitHash { get; set; }
        public string APIVersion { get; set; }
        public string APIBuildDate { get; set; }

        /// <summary>
        /// Copies every property one to one; the only renamed member is RequestLogId, which becomes
        /// ID.
        /// </summary>
        public static implicit operator RequestLog(RequestLogViewModel requestLogView)
        {
            return new RequestLog
            {
                ID = requestLogView.RequestLogId,
                RequestTS = requestLogView.RequestTS,
                ResponseTS = requestLogView.ResponseTS,
                RequestGUID = requestLogView.RequestGUID,
                ElapsedTimeMS = requestLogView.ElapsedTimeMS,
                ResponseStatusCode = requestLogView.ResponseStatusCode,
                ResponseStatusDescription = requestLogView.ResponseStatusDescription,
                AuditName = requestLogView.AuditName,
                Server = requestLogView.Server,
                Site = requestLogView.Site,
                ApplicationPath = requestLogView.ApplicationPath,
                HttpMethod = requestLogView.HttpMethod,
                Path = requestLogView.Path,
                PathInfo = requestLogView.PathInfo,
                PhysicalPath = requestLogView.PhysicalPath,
                RawUrl = requestLogView.RawUrl,
                Url = requestLogView.Url,
                UserAgent = requestLogView.UserAgent,
                ContentLength = requestLogView.ContentLength,
                ContentType = requestLogView.ContentType,
                ContentEncoding = requestLogView.ContentEncoding,
                QueryString = requestLogView.QueryString,
                RequestBody = requestLogView.RequestBody,
                Browser = requestLogView.Browser,
                Headers = requestLogView.Headers,
                Cookies = requestLogView.Cookies,
                Form = requestLogView.Form,
                Items = requestLogView.Items,
                Params = requestLogView.Params,
                IsAuthenticated = requestLogView.IsAuthenticated,
                IsSecureConnection = requestLogView.IsSecureConnection,
                ServerVariables = requestLogView.ServerVariables,
                UrlReferrer = requestLogView.UrlReferrer,
                UserHostAddress = requestLogView.UserHostAddress,
                UserHostName = requestLogView.UserHostName,
                UserLanguages = requestLogView.UserLanguages,
                LUB = requestLogView.LUB,
                AgentOperatingSystem = requestLogView.AgentOperatingSystem,
                AgentBuildHash = requestLogView.AgentBuildHash,
                AgentBuildDate = requestLogView.AgentBuildDate,
                AgentOperatingSystemVersion = requestLogView.AgentOperatingSystemVersion,
                AgentMachineName = requestLogView.AgentMachineName,
                AgentTimeOffSet = requestLogView.AgentTimeOffSet,
                AgentVersion = requestLogView.AgentVersion,
                APIGitHash = requestLogView.APIGitHash,
                APIVersion = requestLogView.APIVersion,
                APIBuildDate = requestLogView.APIBuildDate,
            };
        }

        /// <summary>
        /// Returns null, not an empty string, for a null or empty collection, so the log stores
        /// null when nothing was sent. Otherwise one formatted line per key is appended in key
        /// order.
        /// </summary>
        private static string CollectionToString(Microsoft.AspNetCore.Http.IFormCollection collection)
        {
            if (collection == null || collection.Count == 0)
            {
                return null;
            }

            string result = string.Empty;
            foreach (string key in collection.Keys)
            {
                result += string.Format(LOG_COLLECTION_FORMAT, key, collection[key]);
            }
            return result;
        }

        /// <summary>
        /// Items may hold keys of any type; only string keys are written and all others are
        /// skipped, so a dictionary with no string keys yields an empty string rather than null. A
        /// null value is written as an empty string by string.Format.
        /// </summary>
        private static string CollectionToString(System.Collections.Generic.IDictionary<object, object> dictionary)
        {
            if (dictionary == null || dictionary.Count == 0)
            {
                return null;
            }

            string result = string.Empty;
            foreach (object key in dictionary.Keys)
            {
                if (key.GetType().Equals(typeof(string)))
                {
                    result += string.Format(LOG_COLLECTION_FORMAT, key, dictionary[key.ToString()]);
                }
            }
            return result;
        }

        /// <summary>
        /// Written in place of any value that must not reach the log.
        /// </summary>
        private const string REDACTED_VALUE = "[REDACTED]";

        /// <summary>
        /// Matches by case-insensitive substring, so the rule is broad: Authorization matches
        /// "auth", X-Api-Key matches "key", and so would a header such as Monkey. A name containing
        /// none of the seven fragments keeps its real value.
        /// </summary>
        private static bool IsSensitiveHeader(string name)
        {
            string lower = name.ToLowerInvariant();
            return lower.Contains("auth") || lower.Contains("cookie") || lower.Contains("password")
                || lower.Contains("token") || lower.Contains("key") || lower.Contains("secret")
                || lower.Contains("credential");
        }

        /// <summary>
        /// Header values are StringValues, so a header sent more than once is joined by its
        /// ToString into one comma-separated value before formatting. Sensitive names keep the key
        /// but get REDACTED_VALUE.
        /// </summary>
        private static string CollectionToString(Microsoft.AspNetCore.Http.IHeaderDictionary dictionary)
        {
            if (dictionary == null || dictionary.Count == 0)
            {
                return null;
            }

            string result = string.Empty;
            foreach (object key in dictionary.Keys)
            {
                if (key.GetType().Equals(typeof(string)))
                {
                    result += string.Format(LOG_COLLECTION_FORMAT, key,
                        IsSensitiveHeader(key.ToString()) ? REDACTED_VALUE : dictionary[key.ToString()].ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Cookie names are kept to show which cookies were sent, but every value is replaced with
        /// REDACTED_VALUE, whatever the name.
        /// </summary>
        private static string CollectionToString(Microsoft.AspNetCore.Http.IRequestCookieCollection cookies)
        {
            if (cookies == null || cookies.Count == 0)
            {
                return null;
            }

            string result = string.Empty;
            foreach (object key in cookies.Keys)
            {
                if (key.GetType().Equals(typeof(string)))
                {
                    result += string.Format(LOG_COLLECTION_FORMAT, key, REDACTED_VALUE);
                }
            }
            return result;
        }

        /// <summary>
        /// Allows creation without a context, for example through an object initializer.
        /// </summary>
        public RequestLogViewModel()
        {
        }

        /// <summary>
        /// Precondition: earlier request handling must have stored a DateTime under
        /// "RequestStartedOn" in context.Items, because unboxing a missing or differently typed
        /// value throws before anything else is set.
        /// </summary>
        public RequestLogViewModel(Microsoft.AspNetCore.Http.HttpContext context, string requestBody)
        {
            RequestTS = (DateTime)context.Items["RequestStartedOn"];
            ResponseTS = DateTime.UtcNow;
            // A missing RequestGUID entry becomes an empty string rather than null.
            RequestGUID = context.Items["RequestGUID"] != null ? context.Items["RequestGUID"].ToString() : "";
            // Reads the clock again rather than reusing ResponseTS. A request started at
            // 10:00:00.000 and finished at 10:00:01.250 gives about 1250 ms, possibly differing by
            // a tick from ResponseTS minus RequestTS.
            ElapsedTimeMS = DateTime.UtcNow.Subtract((DateTime)context.Items["RequestStartedOn"]).TotalMilliseconds;
            ResponseStatusCode = context.Response.StatusCode;
            Path = (string)context.Request.Path;
            RequestBody = requestBody;
            // ContentLength is a long? on the request; the cast keeps null for an unknown length,
            // and a length above Int32.MaxValue does not fit.
            ContentLength = (int?)(context.Request.ContentLength);
            ContentType = context.Request.ContentType;
            ApplicationPath = (string)context.Request.PathBase;
            HttpMethod = context.Request.Method;
            QueryString = context.Request.QueryString.ToString();
            Site = context.Request.Host.Host;
            AuditName = string.Empty;
            // Headers and cookies go through the masking overloads; Items goes through the
            // dictionary overload, which keeps its string keys and their values.
            Headers = CollectionToString(context.Request.Headers);
            Cookies = CollectionToString(context.Request.Cookies);
            Items = CollectionToString(context.Items);

            // A missing agent header gives empty StringValues, which converts to a null string, so
            // the property stays null instead of becoming an empty string. These headers are still
            // masked in Headers only when their names match IsSensitiveHeader.
            if (context != null
                && !string.IsNullOrEmpty(context.Request.Headers["X-AgentVersion"]))
            {
                AgentVersion = (string)context.Request.Headers["X-AgentVersion"];
            }
            if (context != null
                && !string.IsNullOrEmpty(context.Request.Headers["X-BuildDate"]))
            {
                AgentBuildDate = (string)context.Request.Headers["X-BuildDate"];
            }
            if (context != null
                && !string.IsNullOrEmpty(context.Request.Headers["X-BuildHash"]))
            {
                AgentBuildHash = (string)context.Request.Headers["X-BuildHash"];
            }
            if (context != null
                && !string.IsNullOrEmpty(context.Request.Headers["X-OperatingSystem"]))
            {
                AgentOperatingSystem = (string)context.Request.Headers["X-OperatingSystem"];
            }
            if (context != null
                && !string.IsNullOrEmpty(context.Request.Headers["X-OperatingSystemVersion"]))
            {
                AgentOperatingSystemVersion = (string)context.Request.Headers["X-OperatingSystemVersion"];
            }

            if (context != null
                && !string.IsNullOrEmpty(context.Request.Headers["X-MachineName"]))
            {
                AgentMachineName = (string)context.Request.Headers["X-MachineName"];
            }
            if (context != null
                && !string.IsNullOrEmpty(context.Request.Headers["X-LocalTimeOffset"]))
            {
                AgentTimeOffSet = (string)context.Request.Headers["X-LocalTimeOffset"];
            }

            // The API fields describe the server's own build from Build, not the calling agent.
            APIBuildDate = Build.Date;
            APIGitHash = Build.Hash;
            APIVersion = Build.Version;
        }
    }

    /// <summary>
    /// Public key data exchanged with clients. Its two members cross unchanged in both directions
    /// between this class and RSAPublicKey.
    /// </summary>
    [Serializable]
    public class RSAPublicKeyPair
    {
        [Required]
        public string ModulusHex { get; set; }

        [Required]
        public int ExponentHex { get; set; }

        /// <summary>
        /// Both conversions are implicit and copy the same two members, so either type can be
        /// assigned to the other without a cast.
        /// </summary>
        public static implicit operator RSAPublicKey(RSAPublicKeyPair key)
        {
            return new RSAPublicKey
            {
                ModulusHex = key.ModulusHex,
                ExponentHex = key.ExponentHex
            };
        }

        public static implicit operator RSAPublicKeyPair(RSAPublicKey key)
        {
            return new RSAPublicKeyPair
            {
                ModulusHex = key.ModulusHex,
                ExponentHex = key.ExponentHex
            };
        }
    }

    /// <summary>
    /// Display-ready backup report; counts and byte sizes are held as formatted strings, so it
    /// cannot be fully turned back into a BackupReport.
    /// </summary>
    public class ShowBackupReportViewModel : ViewModelBase
    {
        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public bool BackupConfigurationIsDeleted { get; set; }
        public string ComputerName { get; set; }
        public int MachineAgentId { get; set; }
        public string State { get; set; }
        public bool CanRestore { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime CompletedTime { get; set; }
        public string Duration { get; set; }
        public int SnapshotId { get; set; }
        public string FilesSearched { get; set; }
        public string BytesSearched { get; set; }
        public string FilesBackedUp { get; set; }
        public string BytesBackedUp { get; set; }
        public long NumErrors { get; set; }
        public string Reason { get; set; }
        public string Diagnostics { get; set; }
        public System.Collections.Generic.List<ShowBackupReportError> ErrorList { get; set; }
        public string Datacenter { get; set; }
        public string BackupDatacenter { get; set; }


        /// <summary>
        /// report.SourceMachine and report.ErrorList must be non-null, since the first is read
        /// several times and Enumerable.Select throws on a null source. State and Reason store enum
        /// member names, which the reverse casts later parse.
        /// </summary>
        public static explicit operator ShowBackupReportViewModel(BackupReport report)
        {
            ShowBackupReportViewModel reportViewModel = new ShowBackupReportViewModel
            {
                BackupId = report.BackupId,
                BackupConfigurationId = report.BackupConfigurationId,
                BackupConfigurationName = report.BackupConfigurationName,
                BackupConfigurationIsDeleted = report.BackupConfigurationIsDeleted,
                ComputerName = report.SourceMachine.FriendlyName,
                MachineAgentId = report.SourceMachine.ID,
                State = report.CurrentState.ToString()
            };
            // Restore is offered only for a report that is not purged and ended Completed or
            // Warning. A Warning report that has been purged gives false, and so does an unpurged
            // report in any other state.
            reportViewModel.CanRestore = !report.IsPurged
                && (report.CurrentState == Backup.BackupState.Completed
                        || report.CurrentState == Backup.BackupState.Warning);
            reportViewModel.StartTime = report.StartedTime;
            reportViewModel.CompletedTime = report.EndedTime;
            // TimeSpan.ToString gives the constant format, so a run of 1 h 2 min 3 s shows as
            // 01:02:03; an end time before the start gives a negative value with a leading minus
            // sign.
            reportViewModel.Duration = report.EndedTime.Subtract(report.StartedTime).ToString();
            reportViewModel.SnapshotId = report.SnapshotId;
            reportViewModel.FilesSearched = report.FilesSearched.ToString();
            reportViewModel.BytesSearched = DorrevioUtil.FormatBytes(report.BytesSearched);
            reportViewModel.FilesBackedUp = report.FilesBackedUp.ToString();
            reportViewModel.BytesBackedUp = DorrevioUtil.FormatBytes(report.BytesBackedUp);
            reportViewModel.NumErrors = report.TotalErrors;
            reportViewModel.Reason = report.ReasonCode.ToString();
            reportViewModel.Diagnostics = report.Diagnostics;
            // Each entry is mapped through the explicit ShowBackupReportError cast into a new
            // list, so later changes to the report's list do not reach the view model.
            reportViewModel.ErrorList = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(report.ErrorList, x => (ShowBackupReportError)x));
            reportViewModel.Datacenter = report.SourceMachine.Datacenter;
            // Same rule as BackupViewModel: the StorageLocation name when set, otherwise an empty
            // string.
            reportViewModel.BackupDatacenter = report.SourceMachine.StorageLocation.HasValue ? ((StorageLocation)report.SourceMachine.StorageLocation).ToString() : string.Empty;
            return reportViewModel;
        }

        /// <summary>
        /// Restores only ids, names, state, times, snapshot, error count, reason and diagnostics;
        /// file and byte counts, source machine and error list stay at their defaults. Enum.Parse
        /// throws if State or Reason is null or not a member name, so these fields must hold names
        /// produced by the forward cast.
        /// </summary>
        public static explicit operator BackupReport(ShowBackupReportViewModel report_vm)
        {
            BackupReport brep = new BackupReport();

            brep.BackupId = report_vm.BackupId;
            brep.BackupConfigurationId = report_vm.BackupConfigurationId;
            brep.BackupConfigurationName = report_vm.BackupConfigurationName;
            brep.BackupConfigurationIsDeleted = report_vm.BackupConfigurationIsDeleted;
            brep.CurrentState = (Backup.BackupState)Enum.Parse(typeof(Backup.BackupState), report_vm.State);
            brep.StartedTime = report_vm.StartTime;
            brep.EndedTime = report_vm.CompletedTime;
            brep.SnapshotId = report_vm.SnapshotId;
            brep.TotalErrors = report_vm.NumErrors;
            brep.ReasonCode = (AgentErrorCode)Enum.Parse(typeof(AgentErrorCode), report_vm.Reason);
            brep.Diagnostics = report_vm.Diagnostics;

            return brep;
        }

        /// <summary>
        /// Builds a Backup carrying only its id, configuration, state and snapshot; State must be a
        /// BackupState name or Enum.Parse throws.
        /// </summary>
        public static explicit operator Backup(ShowBackupReportViewModel reportViewmodel)
        {
            Backup b = new Backup();
            b.ID = reportViewmodel.BackupId;
            b.BackupConfigurationId = reportViewmodel.BackupConfigurationId;
            b.BackupConfigurationName = reportViewmodel.BackupConfigurationName;
            b.CurrentState = (Backup.BackupState)Enum.Parse(typeof(Backup.BackupState), reportViewmodel.State.ToString());
            b.SnapshotId = reportViewmodel.SnapshotId;
            return b;
        }
    }

    /// <summary>
    /// Flat copy of one backup error entry; the explicit cast copies all eight fields.
    /// </summary>
    public class ShowBackupReportError
    {
        public int BackupReportID { get; set; }
        public int ListIndex { get; set; }
        public int ErrorType { get; set; }
        public string ErrorDesc { get; set; }
        public string ExceptionDesc { get; set; }
        public string ExceptionDetails { get; set; }
        public int ExceptionCode { get; set; }
        public string Path { get; set; }

        public static explicit operator ShowBackupReportError(BackupReportErrorList berl)
        {
            return new ShowBackupReportError
            {
                ErrorType = berl.ErrorType,
                ErrorDesc = berl.ErrorDesc,
                ExceptionCode = berl.ExceptionCode,
                ExceptionDesc = berl.ExceptionDesc,
                ExceptionDetails = berl.ExceptionDetails,
                ListIndex = berl.ListIndex,
                Path = berl.Path,
                BackupReportID = berl.BackupReportID,
            };
        }
    }

    /// <summary>
    /// Single sign-on login carrying a username and an authentication token, both required.
    /// </summary>
    [Serializable]
    public class SSOCloudAuthViewModel : ViewModelBase, IAuthCredentials
    {
        [Required(ErrorMessageResourceName = "UsernameRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string Username { get; set; }

        [Required(ErrorMessageResourceName = "AuthTokenRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string AuthToken { get; set; }

        public bool LoginFailure { get; set; }

        /// <summary>
        /// Only Username and AuthToken are carried in either direction; LoginFailure and
        /// AuthenticationErrorMessage are left at their defaults by the reverse cast.
        /// </summary>
        public static explicit operator ExternalAPIs.Gallerel.CloudAuth.CloudAuthToken(SSOCloudAuthViewModel cloudAuthViewModel)
        {
            return new ExternalAPIs.Gallerel.CloudAuth.CloudAuthToken
            {
                Username = cloudAuthViewModel.Username,
                AuthToken = cloudAuthViewModel.AuthToken,
            };
        }

        public static explicit operator SSOCloudAuthViewModel(ExternalAPIs.Gallerel.CloudAuth.CloudAuthToken cloudAuthToken)
        {
            return new SSOCloudAuthViewModel
            {
                Username = cloudAuthToken.Username,
                AuthToken = cloudAuthToken.AuthToken,
            };
        }

        public string AuthenticationErrorMessage { get; set; }
    }

    /// <summary>
    /// Request to check a volume password for a machine and backup; unlike the create and change
    /// models, the hex value is required but not checked against the token format.
    /// </summary>
    [Serializable]
    public class VerifyVolumePasswordViewModel
    {
        [Required()]
        public int MachineAgentId { get; set; }

        [Required()]
        public string EncryptedPasswordHex { get; set; }

        [Required()]
        public int BackupId { get; set; }
    }
}
