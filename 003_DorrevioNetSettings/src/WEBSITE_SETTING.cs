/*
 * Names the settings that code asks for by enum. Each member's ToString text is the exact key
 * matched against the stored procedure's key column, both in WebsiteSettingManager.Get and in the
 * encrypted and sensitive lists. Only names are used, never numeric values.
 */
namespace Dorrevio.Net.Settings
{
    public enum WEBSITE_SETTING
    {
        ClientValidationEnabled,
        UnobtrusiveJavaScriptEnabled,
        UserAgent,
        /// <summary>
        /// After any override, this value is the salt for decrypting every member of the encrypted
        /// list, so loading fails if it is absent.
        /// </summary>
        HashingSalt,
        Dorrevio_DefaultDomain,
        Dorrevio_CloudAuth_API,
        Dorrevio_CloudAuth_API_Internal,
        Dorrevio_CloudAuth_GetTenants,
        Dorrevio_CloudAuth_GetUserAdmin,
        Dorrevio_CloudAuth_ImpersonateUser,
        Dorrevio_ImpersonateAuthentication,
        Dorrevio_DashboardService_Test_UserName,
        Dorrevio_DashboardService_Test_Domain,
        /// <summary>
        /// Masked in debug logs but returned as read, without decryption.
        /// </summary>
        Dorrevio_DashboardService_Test_APIKey,
        TestMode,
        RSEHost,
        RSEVersion,
        RSEMode,
        RSEUseHttps,
        RSEuuid,
        Dorrevio_API,
        Dorrevio_API_Version,
        Dorrevio_UK_API,
        Dorrevio_UK_API_Version,
        Dorrevio_SYD_API,
        Dorrevio_SYD_API_Version,
        Dorrevio_IAD_API,
        Dorrevio_IAD_API_Version,
        Dorrevio_HKG_API,
        Dorrevio_HKG_API_Version,
        ApprovedClient,
        Mail_SenderName,
        Mail_SenderAddress,
        BackupContainerName,
        BackupContainerVaultPrefix,
        RBA_Endpoint,
        CloudAuth2_ServiceCatalog_CloudFiles_Name,
        CloudAuth2_ServiceCatalog_CloudFiles_Type,
        CloudAuth2_ServiceCatalog_CloudServers_Name,
        CloudAuth2_ServiceCatalog_CloudServers_Type,
        CloudAuth2_ServiceCatalog_OpenStackServers_Name,
        CloudAuth2_ServiceCatalog_OpenStackServers_Type,
        SMARTAuditing,
        Cloud_Auth_Admin_UserName,
        /// <summary>
        /// In the sensitive list only, so it is masked in logs and not decrypted, the same as
        /// Global_Auth_Admin_Password.
        /// </summary>
        Cloud_Auth_Admin_Password,
        Global_Auth_Admin_UserName,
        Global_Auth_Admin_Password,
        Dorrevio_CloudAuth_Private_GetAPIKey,
        Dorrevio_CloudAuth_Private_GetUserId,
        CloudAuth2_ServiceCatalog_CloudDatabases_Name,
        CloudAuth2_ServiceCatalog_CloudDatabases_Type,
        DataEraser_DeletedContainer_TTL,
        DataEraser_InactiveAgent_TTL,
        Async_Logging,
        Dorrevio_GlobalAuth_AdminAPI_Endpoint,
        Dorrevio_Billing_AtomHopper_EndPoint,
        LogUpload_AccountPath,
        /// <summary>
        /// Masked in debug logs and returned without decryption.
        /// </summary>
        LogUpload_AccountKey,
        DataServices_Domain,
        WatchdogService_Username,
        /// <summary>
        /// This password and each service password through FeederDigestService_Password are
        /// decrypted after loading and masked in logs, while the matching usernames are neither.
        /// </summary>
        WatchdogService_Password,
        DataEraserService_Username,
        DataEraserService_Password,
        BillingTriggers_Username,
        BillingTriggers_Password,
        BillingService_Username,
        BillingService_Password,
        CloudReportingService_Username,
        CloudReportingService_Password,
        ContainerAuditService_Username,
        ContainerAuditService_Password,
        FeederDigestService_Username,
        FeederDigestService_Password,
        Mailgun_Username,
        /// <summary>
        /// Masked in debug logs and returned as read.
        /// </summary>
        Mailgun_APIKey,
        Legacy_CloudServers_Url,
        /// <summary>
        /// Adding a member loads nothing by itself, and Get throws for it unless the stored
        /// procedure returns a row with exactly this name.
        /// </summary>
        EnableRbac,
        ADMIN_DOMAINNAME,
        API_EmailClient_Email,
        API_EmailClient_Username,
        APP_KEY,
        ATOM_HOPPER_INTERNAL_URL,
        AdminUserName,
        AppSalt,
        CFVolumePrefix,
        CF_BACKUP_OBJECT_PREFIX,
        CLOUD_DOMAIN_API_CONNECTING_USERNAME,
        CLOUD_FILE_DATA_SERVICE_BASE_URL,
        CONFIG_SECURITY_SALT,
        CONNECTING_DOMAIN_USERNAME,
        DAYS_INACTIVE_AGENT_SETTINGS_DELETE,
        DiffAgentUserName,
        DomainAdmin,
        ERROR_NOTIFICATION_EMAIL_FROM_ADDRESS,
        ERROR_NOTIFICATION_EMAIL_SENDER_NAME,
        MACHINE_AGENT_UUID,
        MAILGUN_API_KEY,
        MAILGUN_API_KEY_VECTOR,
        MAILGUN_DOMAIN,
        MachineAgent_Service_Username,
        NUM_DAYS_MARKED_FOR_DELETE,
        PasswordVerification,
        RAXCLOUD_END_USER,
        RAXCLOUD_MONGODB_CONNECTING_USERNAME,
        RSE_HOST,
        RSE_MODE,
        RSE_SCOPE,
        RSE_USE_SSL,
        RSE_VERSION,
        S3AGENTLOGS,
        S3AgentLogsAccessKey,
        SYSTEM_EMAIL,
        SYSTEM_EMAIL_ADDRESS,
        USER_AGENT,
        WEBSITE_USERNAME,
      
    }
}
