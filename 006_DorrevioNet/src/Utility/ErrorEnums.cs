namespace Dorrevio.Net.Utility
{
    /// <summary>
    /// ERROR_CODE is reserved for all error.
    /// Enum's are organized in groups with comment blocks. 
    /// </summary>
    public enum ERROR_CODE
    {
        /// <summary>
        /// 0     Unknown
        /// </summary>
        Unknown=0,
        /// <summary>
        /// 1400  Client - BadRequest
        /// </summary>
        BadRequest = 1400,
        /// <summary>
        /// 1401  Client - UnauthorizedAccess
        /// </summary>
        UnauthorizedAccess = 1401,
        /// <summary>
        /// 1403  Client - ObjectAccessUnauthorized
        /// </summary>
        ObjectAccessUnauthorized = 1403,
        /// <summary>
        /// 1404  Client - PageNotFound
        /// </summary>
        PageNotFound = 1404,


        /// <summary>
        /// 1500  Server - ServerError
        /// </summary>
        ServerError = 1500,


        /// <summary>
        /// 1404  custom - not found
        /// </summary>
        NotFound = 1404,


        /// <summary>
        /// 1204  custom - no content
        /// </summary>
        NoContent = 1204,


        /// <summary>
        /// 3001  Mailer - MailAddToQueue
        /// </summary>
        MailAddToQueue = 3001,
        /// <summary>
        /// 3002  Mailer - MailSend
        /// </summary>
        MailSend = 3002,
        /// <summary>
        /// 3003  Mailer - MailUpdateToDB
        /// </summary>
        MailUpdateToDB = 3003,


        /// <summary>
        /// 3004  Schedule - ScheduleUpdateToDB
        /// </summary>
        ScheduleUpdateToDB = 3004,


        /// <summary>
        /// 3100  agent scan
        /// </summary>
        BillingAgentScan = 3100,


        /// <summary>
        ///  3101  billing message send
        /// </summary>
        BillingMessageSend = 3101,


        /// <summary>
        ///  3102  container
        /// </summary>
        BillingContainerScan = 3102,


        /// <summary>
        ///  3200  status dashboard
        /// </summary>
        StatusDashboardError = 3200,


        /// <summary>
        /// 4001  4xxx - External API Issue
        /// </summary>
        ExternalAPIRequestError = 4001,
        /// <summary>
        /// 4002  4xxx - External API Issue
        /// </summary>
        ExternalAPIDeserializeError = 4002,
        /// <summary>
        /// 4100  IDM
        /// </summary>
        IDMConnectionIssue = 4100,
        /// <summary>
        /// 4101 IDM
        /// </summary>
        IDMResponseParsingError = 4101,


        /// <summary>
        /// 4200  Cloud, Authentication
        /// </summary>
        PublicCloudAuthConnectionIssue = 4200,
        /// <summary>
        /// 4201  Cloud, Authentication
        /// </summary>
        PublicCloudAuthParsingError = 4201,
        /// <summary>
        /// 4250  Cloud, Authentication
        /// </summary>
        PrivateCloudAuthConnectionIssue = 4250,
        /// <summary>
        /// 4251 Cloud, Authentication
        /// </summary>
        PrivateCloudAuthParsingError = 4251,


        /// <summary>
        /// 4300  Cloud, Files
        /// </summary>
        CloudFilesConnectionIssue = 4300,


        /// <summary>
        /// 4500  Caching
        /// </summary>
        DorrevioCachingError = 4500,


        /// <summary>
        /// 4600  Caching.Memcache
        /// </summary>
        MemcacheError = 4600,


        /// <summary>
        /// 4700  4xxx - External API Issue. Public Cloud Server API Connection error
        /// </summary>
        PublicCloudServerConnectionIssue = 4700,
        /// <summary>
        /// 4701  4xxx - External API Issue. Public Cloud Server API Parsing error
        /// </summary>
        PublicCloudServerParsingError = 4701,


        /// <summary>
        /// 4800  AtomHopper API
        /// </summary>
        AtomHopperIssue = 4800,


        /// <summary>
        /// 4900  CloudServerAPIParsingError
        /// </summary>
        CloudServerAPIParsingError = 4900,
        /// <summary>
        /// 4901  not found
        /// </summary>
        CloudServerNotFound = 4901,


        /// <summary>
        /// 5003  Volume API Volume Header Format Exception
        /// </summary>
        VolumeHeaderFormatException = 5003,
        /// <summary>
        /// 5005  Volume API Volume Access Error
        /// </summary>
        VolumeAccessError = 5005,
        /// <summary>
        /// 5008  Volume API File object Not found
        /// </summary>
        VolumeFileObjectNotFound = 5008,
        /// <summary>
        /// 5010  Volume API Corrupted Backup Vault
        /// </summary>
        VolumeCorruptedBackupVault = 5010,
        /// <summary>
        /// 5012  Volume already exists
        /// </summary>
        VolumeAlreadyExists = 5012,


        /// <summary>
        /// 6001 Message Queuing Issue
        /// </summary>
        ConfigurationChangeNotNotified = 6001,

        /// <summary>
        /// 7001  RSE Posting Error
        /// </summary>
        RSEPostingError = 7001,
        /// <summary>
        /// 7002  RSE Retrieval Error 
        /// </summary>
        RSERetrievalError = 7002,

        /// <summary>
        /// 8001  Samurai Unknown User 
        /// </summary>
        UnknownUser = 8001,

        /// <summary>
        /// 9001  Request Log Error
        /// </summary>
        RequestLogError = 9001,
        /// <summary>
        /// 9002  Exception Log Error
        /// </summary>
        ExceptionLogError = 9002,

        /// <summary>
        /// 9101  Kronos Unknown Event
        /// </summary>
        KronosUnknownEvent = 9101,
        /// <summary>
        /// 9102  Kronos Invalid Event
        /// </summary>
        KronosInvalidEvent = 9102,


        /// <summary>
        /// 9200  Unknow DefaultRegion
        /// </summary>
        UnknownDefaultRegion = 9200,


        /// <summary>
        /// 9300  info code
        /// </summary>
        FYI = 9300,
        /// <summary>
        /// 9400  AHNSA General Error.
        /// </summary>
        AHNSAGeneralError = 9400,
        /// <summary>
        /// 9401  AHNSA General Warning.
        /// </summary>
        AHNSAGeneralWarning = 9401,

        /// <summary>
        /// 9999  End of Life error code
        /// </summary>
        EOL = 9999,
        ACTIVITY_PROBLEM,
        API_BACKUP_CONFIGURATION_NOT_FOUND,
        API_INVALID_ARG,
        API_RELATED,
        ATOM_HOPPER_CLIENT,
        AUTHORIZATION_FAILURE,
        CF_CONTAINER_ALREADY_EXISTS,
        CF_OTHER_ERROR,
        CONFIG_SETTING_NOT_FOUND,
        DATABASE_ERROR,
        DATA_ACCESS_SECURITY_VIOLATION,
        DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
        DORREVIO_FORBIDDEN,
        DirectObjRef,
        GENERIC_ERROR,
        GenericError,
        INVALID_ARGUMENT,
        INVALID_ARGUMENTS,
        IdNoLongerValid,
        InvalidAttribute,
        KRONOS_IMPERSONATION,
        NOT_CLOUD_BACKUP_USER,
        NotAuthorized,
        NotificationError,
        OK,
        OPERATION_FAILED,
        ParameterError,
        REQUEST_ERROR,
        RSE_GET_ERROR,
        RSE_POST_ERROR,
        RestrictedObjectAccess,
        ServerIdNotFound,
        ServerIdNullReference,
        UNAUTHORIZED,
        UNCLASSIFIED,
        UPDATE_ERROR,
        UPDATE_FAILURE,
        USER_CACHE_RETRIEVE_ERROR,
        VALIDATION_ERROR,
        SERVICE_OPERATION_ERROR,
        AUTHENTICATION_FAILURE,
        E1400 = 1400,
        E1500 = 1500,
        E3002 = 3002,
        E4700 = 4700,
    }

    /// <summary>
    /// severity code for exceptions.
    /// </summary>
    public enum ERROR_SEVERITY
    {
        /// <summary>
        /// 0
        /// </summary>
        CRITICAL,

        /// <summary>
        /// 1
        /// </summary>
        ERROR,

        /// <summary>
        /// 2
        /// </summary>
        EXCEPTION,

        /// <summary>
        /// 3
        /// </summary>
        WARNING,

        /// <summary>
        /// 4
        /// </summary>
        DEBUG,
        /// <summary>
        /// 5
        /// </summary>
        INFO,
        ANTICIPATED_EXCEPTION,
        Critical,
        Debug,
        ENTERPRISE_BREAKING,
        Error,
        FEATURE_BREAKING,
        HIGH,
        Info,
        LOW,
        Logic,
        Low,
        MAJOR,
        MEDIUM,
        Minor,
        Moderate,
        NONE,
        Severe,
        WARN,
        Warn,
        Warning,
    }
}
