-- Core database: users, agents, access references, agent configuration, cleanups,
-- e-mail report preferences, data centres and website settings.
-- Safe to load twice: tables are created if missing, procedures are dropped and
-- re-created, seed rows use fixed keys (INSERT IGNORE, or REPLACE for settings).

CREATE DATABASE IF NOT EXISTS Core;
USE Core;

-- ---------------------------------------------------------------------------
-- Tables
-- ---------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS Datacenter (
    code        VARCHAR(10)  NOT NULL PRIMARY KEY,
    region      VARCHAR(10)  NOT NULL,
    dcSuffix    VARCHAR(20)  NULL,
    name        VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS CloudAccount (
    cloud_account_id INT         NOT NULL PRIMARY KEY,
    is_active        TINYINT(1)  NOT NULL DEFAULT 1,
    LUB              VARCHAR(255) NULL,
    LUD              DATETIME(3) NOT NULL DEFAULT UTC_TIMESTAMP(3)
);

-- One row per user of a domain (cloud users and service users alike).
CREATE TABLE IF NOT EXISTS DomainUsername (
    domain_username_id INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    domain_name        VARCHAR(100) NOT NULL,
    username           VARCHAR(100) NOT NULL,
    group_id           INT          NOT NULL,
    cloud_account_id   INT          NULL,
    is_active          TINYINT(1)   NOT NULL DEFAULT 1,
    is_privileged      TINYINT(1)   NOT NULL DEFAULT 0,
    default_datacenter VARCHAR(10)  NULL,
    LUB                VARCHAR(255) NULL,
    LUD                DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3),
    UNIQUE KEY ux_domain_user (domain_name, username),
    KEY ix_username (username)
);

-- Features granted to every user of a group (UserGroup values).
CREATE TABLE IF NOT EXISTS GroupFeature (
    group_id   INT NOT NULL,
    feature_id INT NOT NULL,
    PRIMARY KEY (group_id, feature_id)
);

-- Application (service) users that log in with a password; password_hash is
-- Hashing.SHAHash(password, PasswordVerification setting).
CREATE TABLE IF NOT EXISTS AppUser (
    app_user_id   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    username      VARCHAR(100) NOT NULL UNIQUE,
    password_hash VARCHAR(512) NOT NULL,
    is_active     TINYINT(1)   NOT NULL DEFAULT 1,
    LUB           VARCHAR(255) NULL,
    LUD           DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3)
);

-- Which user (or cloud account) may reach which entity (ENTITY value + id).
CREATE TABLE IF NOT EXISTS DirectObjectReference (
    domain_username_id INT          NOT NULL,
    entity_type_id     INT          NOT NULL,
    entity_id          INT          NOT NULL,
    cloud_account_id   VARCHAR(50)  NULL,
    LUB                VARCHAR(255) NULL,
    LUD                DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3),
    PRIMARY KEY (entity_type_id, entity_id, domain_username_id),
    KEY ix_cloud (entity_type_id, entity_id, cloud_account_id)
);

CREATE TABLE IF NOT EXISTS MachineAgent (
    machine_agent_id          INT           NOT NULL AUTO_INCREMENT PRIMARY KEY,
    domain_username_id        INT           NOT NULL,
    project_id                INT           NOT NULL DEFAULT 0,
    flavor_id                 INT           NULL,
    machine_name              VARCHAR(255)  NULL,
    agent_key                 VARCHAR(512)  NULL,
    vault_guid                VARCHAR(64)   NULL,
    architecture              VARCHAR(50)   NULL,
    OS                        VARCHAR(100)  NULL,
    OS_version                VARCHAR(100)  NULL,
    agent_version             VARCHAR(50)   NULL,
    public_key_mod            TEXT          NULL,
    public_key_exp            INT           NULL,
    is_encrypted              TINYINT(1)    NOT NULL DEFAULT 0,
    encrypted_password        TEXT          NULL,
    is_disabled               TINYINT(1)    NOT NULL DEFAULT 0,
    date_disabled             DATETIME(3)   NULL,
    is_deleted                TINYINT(1)    NOT NULL DEFAULT 0,
    date_deleted              DATETIME(3)   NULL,
    is_data_deleted           TINYINT(1)    NOT NULL DEFAULT 0,
    use_servicenet            TINYINT(1)    NOT NULL DEFAULT 0,
    failover_enabled          TINYINT(1)    NOT NULL DEFAULT 0,
    datacenter                VARCHAR(10)   NULL,
    ipaddress                 VARCHAR(100)  NULL,
    container_name            VARCHAR(255)  NULL,
    storage_provider          VARCHAR(20)   NULL,
    storage_location          VARCHAR(20)   NULL,
    storage_location_base_url VARCHAR(512)  NULL,
    hostserver_id             VARCHAR(100)  NULL,
    hostserver_host_guid      VARCHAR(100)  NULL,
    hostserver_type           VARCHAR(20)   NULL,
    hostserver_ipaddresses    VARCHAR(1024) NULL,
    date_created              DATETIME(3)   NOT NULL DEFAULT UTC_TIMESTAMP(3),
    LUB                       VARCHAR(255)  NULL,
    LUD                       DATETIME(3)   NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_user (domain_username_id),
    KEY ix_project (project_id),
    KEY ix_hostserver (hostserver_id),
    KEY ix_vault (vault_guid)
);

CREATE TABLE IF NOT EXISTS AgentLoggingLevel (
    machine_agent_id INT          NOT NULL PRIMARY KEY,
    logging_level_id INT          NOT NULL,
    LUB              VARCHAR(255) NULL,
    LUD              DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3)
);

-- Minimum free disk space (MB) per task; machine_agent_id 0 holds the defaults.
CREATE TABLE IF NOT EXISTS AgentDiskSpaceSetting (
    machine_agent_id INT         NOT NULL DEFAULT 0,
    task_name        VARCHAR(20) NOT NULL,
    min_space        INT         NULL,
    PRIMARY KEY (machine_agent_id, task_name)
);

-- Polling / heartbeat timings in ms; type_id 1 = Idle, 2 = Active, 3 = Realtime.
CREATE TABLE IF NOT EXISTS AgentTimingSetting (
    category VARCHAR(30) NOT NULL,
    type_id  INT         NOT NULL,
    value    INT         NOT NULL,
    PRIMARY KEY (category, type_id)
);

CREATE TABLE IF NOT EXISTS AgentLogUploadRequest (
    request_id       VARCHAR(100)  NOT NULL PRIMARY KEY,
    machine_agent_id INT           NOT NULL,
    file_path        VARCHAR(1024) NULL,
    current_state    VARCHAR(20)   NOT NULL,
    LUB              VARCHAR(255)  NULL,
    LUD              DATETIME(3)   NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_agent (machine_agent_id)
);

-- current_state holds CleanupReport.CleanupStates values.
CREATE TABLE IF NOT EXISTS CleanupReport (
    cleanup_id        INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    machine_agent_id  INT          NOT NULL,
    current_state     INT          NOT NULL,
    reason            TEXT         NULL,
    file_bytes_before BIGINT       NOT NULL DEFAULT 0,
    file_bytes_after  BIGINT       NOT NULL DEFAULT 0,
    protected_bytes   BIGINT       NOT NULL DEFAULT 0,
    started_time      DATETIME(3)  NULL,
    ended_time        DATETIME(3)  NULL,
    diagnostics       TEXT         NULL,
    LUB               VARCHAR(255) NULL,
    LUD               DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_agent_state (machine_agent_id, current_state)
);

CREATE TABLE IF NOT EXISTS CleanupErrorType (
    error_type INT          NOT NULL PRIMARY KEY,
    error_dec  VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS CleanupReportErrorList (
    cleanup_report_error_list_id INT           NOT NULL AUTO_INCREMENT PRIMARY KEY,
    cleanup_id                   INT           NOT NULL,
    list_index                   INT           NOT NULL,
    error_type                   INT           NOT NULL,
    exception_desc               TEXT          NULL,
    exception_details            TEXT          NULL,
    exception_code               INT           NOT NULL DEFAULT 0,
    path                         VARCHAR(4096) NULL,
    LUB                          VARCHAR(255)  NULL,
    LUD                          DATETIME(3)   NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_cleanup (cleanup_id)
);

CREATE TABLE IF NOT EXISTS CleanupSnapshot (
    cleanup_id  INT          NOT NULL,
    snapshot_id INT          NOT NULL,
    LUB         VARCHAR(255) NULL,
    LUD         DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3),
    PRIMARY KEY (cleanup_id, snapshot_id)
);

CREATE TABLE IF NOT EXISTS EmailReportingPreference (
    domain_username_id   INT          NOT NULL PRIMARY KEY,
    is_subscribed_daily  TINYINT(1)   NOT NULL DEFAULT 0,
    is_subscribed_weekly TINYINT(1)   NOT NULL DEFAULT 0,
    email_address        VARCHAR(255) NULL,
    LUB                  VARCHAR(255) NULL,
    LUD                  DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3)
);

-- Website settings per environment; culture '' is global, otherwise a region
-- (US, UK) or a data centre code (DFW, LON). A regional row replaces the global
-- row of the same key.
CREATE TABLE IF NOT EXISTS WebsiteSetting (
    env       VARCHAR(50)  NOT NULL,
    culture   VARCHAR(10)  NOT NULL DEFAULT '',
    the_key   VARCHAR(100) NOT NULL,
    the_value TEXT         NULL,
    LUB       VARCHAR(255) NULL,
    LUD       DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3),
    PRIMARY KEY (env, culture, the_key)
);

-- ---------------------------------------------------------------------------
-- Views (column names as the C# readers use them)
-- ---------------------------------------------------------------------------

CREATE OR REPLACE VIEW vMachineAgent AS
SELECT a.machine_agent_id, a.domain_username_id, a.project_id, a.flavor_id,
       a.machine_name, a.agent_key, a.vault_guid, a.architecture, a.OS, a.OS_version,
       a.agent_version, a.public_key_mod, a.public_key_exp, a.is_encrypted,
       a.encrypted_password, a.is_disabled, a.date_disabled, a.is_deleted,
       a.date_deleted, a.is_data_deleted, a.use_servicenet, a.failover_enabled,
       a.datacenter, a.ipaddress, a.container_name, a.storage_provider,
       a.storage_location, a.storage_location_base_url, a.hostserver_id,
       a.hostserver_host_guid, a.hostserver_type, a.hostserver_ipaddresses,
       a.date_created, a.LUB, a.LUD,
       u.username, u.domain_name,
       COALESCE(u.cloud_account_id, a.project_id) AS cloud_account_id
FROM MachineAgent a
LEFT JOIN DomainUsername u ON u.domain_username_id = a.domain_username_id;

-- Cleanup report with its agent's columns prefixed "source_" (PopulateCleanupReport).
CREATE OR REPLACE VIEW vCleanupReport AS
SELECT c.cleanup_id AS id, c.cleanup_id, c.machine_agent_id, c.current_state, c.reason,
       c.file_bytes_before, c.file_bytes_after, c.protected_bytes,
       c.started_time, c.ended_time, c.diagnostics, c.LUB, c.LUD,
       a.flavor_id AS source_flavor_id,
       a.machine_agent_id AS source_machine_agent_id,
       a.domain_username_id AS source_domain_username_id,
       a.machine_name AS source_machine_name,
       a.agent_key AS source_agent_key,
       a.vault_guid AS source_vault_guid,
       a.architecture AS source_architecture,
       a.OS AS source_OS,
       a.OS_version AS source_OS_version,
       a.agent_version AS source_agent_version,
       a.is_deleted AS source_is_deleted,
       a.public_key_mod AS source_public_key_mod,
       a.public_key_exp AS source_public_key_exp,
       a.is_encrypted AS source_is_encrypted,
       a.is_disabled AS source_is_disabled,
       a.is_data_deleted AS source_is_data_deleted,
       a.use_servicenet AS source_use_servicenet,
       a.failover_enabled AS source_failover_enabled,
       a.datacenter AS source_datacenter,
       a.ipaddress AS source_ipaddress,
       a.container_name AS source_container_name,
       a.storage_provider AS source_storage_provider,
       a.storage_location AS source_storage_location,
       a.storage_location_base_url AS source_storage_location_base_url,
       a.hostserver_id AS source_hostserver_id,
       a.hostserver_host_guid AS source_hostserver_host_guid,
       a.hostserver_type AS source_hostserver_type,
       a.hostserver_ipaddresses AS source_hostserver_ipaddresses,
       a.LUB AS source_LUB,
       a.LUD AS source_LUD,
       a.project_id AS source_project_id
FROM CleanupReport c
JOIN MachineAgent a ON a.machine_agent_id = c.machine_agent_id;

-- ---------------------------------------------------------------------------
-- Procedures
-- ---------------------------------------------------------------------------

DELIMITER $$

-- Settings ------------------------------------------------------------------

DROP PROCEDURE IF EXISTS spGetWebsiteSettings$$
CREATE PROCEDURE spGetWebsiteSettings(IN p_env VARCHAR(50), IN p_culture VARCHAR(10))
BEGIN
    -- Global rows plus rows of the caller's region; p_culture may be a region
    -- or a data centre code. A regional row wins over the global row.
    SELECT s.the_key AS `key`, s.the_value AS `value`
    FROM WebsiteSetting s
    WHERE s.env = p_env
      AND (s.culture = ''
           OR s.culture = p_culture
           OR s.culture IN (SELECT d.region FROM Datacenter d WHERE d.code = p_culture))
      AND NOT (s.culture = '' AND EXISTS (
              SELECT 1 FROM WebsiteSetting r
              WHERE r.env = s.env AND r.the_key = s.the_key AND r.culture <> ''
                AND (r.culture = p_culture
                     OR r.culture IN (SELECT d.region FROM Datacenter d WHERE d.code = p_culture))))
    ORDER BY s.the_key;
END$$

DROP PROCEDURE IF EXISTS spGetUrlsForDashboard$$
CREATE PROCEDURE spGetUrlsForDashboard(IN p_the_key VARCHAR(100), IN p_where_am_i VARCHAR(10), IN p_env VARCHAR(50))
BEGIN
    -- Values of one setting key; with p_env NULL/empty, across all environments.
    SELECT s.env, s.culture, s.the_value
    FROM WebsiteSetting s
    WHERE s.the_key = p_the_key
      AND (p_env IS NULL OR p_env = '' OR s.env = p_env)
      AND (s.culture = ''
           OR p_where_am_i IS NULL OR p_where_am_i = ''
           OR s.culture = p_where_am_i
           OR s.culture IN (SELECT d.region FROM Datacenter d WHERE d.code = p_where_am_i))
    ORDER BY s.env, s.culture;
END$$

DROP PROCEDURE IF EXISTS spGetAllDCwithSuffix$$
CREATE PROCEDURE spGetAllDCwithSuffix()
BEGIN
    SELECT code, dcSuffix FROM Datacenter ORDER BY code;
END$$

-- Users ---------------------------------------------------------------------

DROP PROCEDURE IF EXISTS spFindUser$$
CREATE PROCEDURE spFindUser(IN p_domain_name VARCHAR(100), IN p_username VARCHAR(100))
BEGIN
    SELECT domain_username_id
    FROM DomainUsername
    WHERE domain_name = p_domain_name AND username = TRIM(p_username)
    ORDER BY domain_username_id
    LIMIT 1;
END$$

DROP PROCEDURE IF EXISTS spGetUser$$
CREATE PROCEDURE spGetUser(IN p_domain_username_id INT)
BEGIN
    -- Table 0: the user; table 1: the feature ids of the user's group.
    SELECT domain_username_id, domain_name, username, group_id, is_active, is_privileged,
           default_datacenter, cloud_account_id, LUB, LUD
    FROM DomainUsername
    WHERE domain_username_id = p_domain_username_id;

    SELECT f.feature_id
    FROM DomainUsername u
    JOIN GroupFeature f ON f.group_id = u.group_id
    WHERE u.domain_username_id = p_domain_username_id
    ORDER BY f.feature_id;
END$$

DROP PROCEDURE IF EXISTS spGetUserByUserName$$
CREATE PROCEDURE spGetUserByUserName(IN p_username VARCHAR(100))
BEGIN
    SELECT domain_username_id, domain_name, username, group_id, is_active, is_privileged,
           default_datacenter, cloud_account_id, LUB, LUD
    FROM DomainUsername
    WHERE username = TRIM(p_username)
    ORDER BY is_active DESC, domain_username_id
    LIMIT 1;
END$$

DROP PROCEDURE IF EXISTS spAddUser$$
CREATE PROCEDURE spAddUser(IN p_domain_name VARCHAR(100), IN p_username VARCHAR(100),
                           IN p_group_id INT, IN p_cloud_account_id VARCHAR(50),
                           IN p_lub VARCHAR(255), IN p_default_datacenter VARCHAR(10))
BEGIN
    DECLARE v_id INT;
    DECLARE v_account INT DEFAULT NULL;

    IF p_cloud_account_id IS NOT NULL AND p_cloud_account_id REGEXP '^[0-9]+$' THEN
        SET v_account = CAST(p_cloud_account_id AS UNSIGNED);
        INSERT IGNORE INTO CloudAccount (cloud_account_id, is_active, LUB, LUD)
        VALUES (v_account, 1, p_lub, UTC_TIMESTAMP(3));
    END IF;

    INSERT INTO DomainUsername (domain_name, username, group_id, cloud_account_id, is_active,
                                is_privileged, default_datacenter, LUB, LUD)
    VALUES (p_domain_name, TRIM(p_username), p_group_id, v_account, 1, 0,
            NULLIF(p_default_datacenter, ''), p_lub, UTC_TIMESTAMP(3));

    SET v_id = LAST_INSERT_ID();
    SELECT v_id AS domain_username_id;
END$$

DROP PROCEDURE IF EXISTS spUpdateUser$$
CREATE PROCEDURE spUpdateUser(IN p_domain_username_id INT, IN p_default_datacenter VARCHAR(10), IN p_group_id INT)
BEGIN
    UPDATE DomainUsername
    SET default_datacenter = NULLIF(p_default_datacenter, ''),
        group_id = p_group_id,
        LUD = UTC_TIMESTAMP(3)
    WHERE domain_username_id = p_domain_username_id;
END$$

DROP PROCEDURE IF EXISTS spUpdateUserActiveStatus$$
CREATE PROCEDURE spUpdateUserActiveStatus(IN p_domain_username_id INT, IN p_is_active BOOLEAN)
BEGIN
    UPDATE DomainUsername
    SET is_active = p_is_active, LUD = UTC_TIMESTAMP(3)
    WHERE domain_username_id = p_domain_username_id;
END$$

DROP PROCEDURE IF EXISTS spUpdateAccountActiveStatus$$
CREATE PROCEDURE spUpdateAccountActiveStatus(IN p_cloud_account_id INT, IN p_is_active BOOLEAN)
BEGIN
    -- The account and every user of it; answers those users' ids.
    INSERT INTO CloudAccount (cloud_account_id, is_active, LUD)
    VALUES (p_cloud_account_id, p_is_active, UTC_TIMESTAMP(3))
    ON DUPLICATE KEY UPDATE is_active = p_is_active, LUD = UTC_TIMESTAMP(3);

    UPDATE DomainUsername
    SET is_active = p_is_active, LUD = UTC_TIMESTAMP(3)
    WHERE cloud_account_id = p_cloud_account_id;

    SELECT domain_username_id FROM DomainUsername WHERE cloud_account_id = p_cloud_account_id;
END$$

-- Authentication ------------------------------------------------------------

DROP PROCEDURE IF EXISTS spAuthentication_CheckAgentCredentials$$
CREATE PROCEDURE spAuthentication_CheckAgentCredentials(IN p_username VARCHAR(100), IN p_hashed_agent_key VARCHAR(512))
BEGIN
    -- Always one row; retval 0 when the key belongs to no live agent of the user.
    DECLARE v_found INT DEFAULT 0;
    DECLARE v_user INT DEFAULT NULL;
    DECLARE v_domain VARCHAR(100) DEFAULT NULL;
    DECLARE v_account VARCHAR(50) DEFAULT NULL;
    DECLARE v_dc VARCHAR(10) DEFAULT NULL;

    SELECT 1, u.domain_username_id, u.domain_name, CAST(u.cloud_account_id AS CHAR),
           COALESCE(NULLIF(u.default_datacenter, ''), a.datacenter)
      INTO v_found, v_user, v_domain, v_account, v_dc
    FROM MachineAgent a
    JOIN DomainUsername u ON u.domain_username_id = a.domain_username_id
    WHERE u.username = p_username
      AND a.agent_key = p_hashed_agent_key
      AND a.is_deleted = 0
      AND u.is_active = 1
    ORDER BY a.machine_agent_id
    LIMIT 1;

    SELECT CAST(v_found AS INT) AS retval, v_user AS domain_username_id, v_domain AS domain_name,
           v_account AS cloud_account_id, v_dc AS datacenter;
END$$

DROP PROCEDURE IF EXISTS spAuthentication_CheckAppUserCredentials$$
CREATE PROCEDURE spAuthentication_CheckAppUserCredentials(IN p_username VARCHAR(100), IN p_hashed_password VARCHAR(512))
BEGIN
    -- A row only when the credentials match an active application user.
    SELECT app_user_id, username
    FROM AppUser
    WHERE username = p_username AND password_hash = p_hashed_password AND is_active = 1;
END$$

-- Direct object references (authorization) ----------------------------------

DROP PROCEDURE IF EXISTS spDirectObjRef_Check$$
CREATE PROCEDURE spDirectObjRef_Check(IN p_domain_username_id INT, IN p_entity_type_id INT,
                                      IN p_entity_id INT, IN p_cloud_account_id VARCHAR(50))
BEGIN
    -- 1 when the user, or the user's cloud account, holds a reference to the entity.
    DECLARE v_has INT DEFAULT 0;
    IF EXISTS (SELECT 1 FROM DirectObjectReference d
               WHERE d.entity_type_id = p_entity_type_id AND d.entity_id = p_entity_id
                 AND (d.domain_username_id = p_domain_username_id
                      OR (COALESCE(p_cloud_account_id, '') NOT IN ('', '0')
                          AND d.cloud_account_id = p_cloud_account_id))) THEN
        SET v_has = 1;
    END IF;
    SELECT v_has AS has_access;
END$$

DROP PROCEDURE IF EXISTS spDirectObjRef_Insert$$
CREATE PROCEDURE spDirectObjRef_Insert(IN p_domain_username_id INT, IN p_entity_type_id INT,
                                       IN p_entity_id INT, IN p_lub VARCHAR(255),
                                       IN p_cloud_account_id VARCHAR(50))
BEGIN
    INSERT INTO DirectObjectReference (domain_username_id, entity_type_id, entity_id,
                                       cloud_account_id, LUB, LUD)
    VALUES (p_domain_username_id, p_entity_type_id, p_entity_id,
            NULLIF(p_cloud_account_id, ''), p_lub, UTC_TIMESTAMP(3))
    ON DUPLICATE KEY UPDATE cloud_account_id = NULLIF(p_cloud_account_id, ''),
                            LUB = p_lub, LUD = UTC_TIMESTAMP(3);
END$$

DROP PROCEDURE IF EXISTS spDirectObjRef_Delete$$
CREATE PROCEDURE spDirectObjRef_Delete(IN p_domain_username_id INT, IN p_entity_type_id INT,
                                       IN p_entity_id INT, IN p_lub VARCHAR(255),
                                       IN p_cloud_account_id VARCHAR(50))
BEGIN
    DELETE FROM DirectObjectReference
    WHERE entity_type_id = p_entity_type_id AND entity_id = p_entity_id
      AND (domain_username_id = p_domain_username_id
           OR (COALESCE(p_cloud_account_id, '') NOT IN ('', '0')
               AND cloud_account_id = p_cloud_account_id));
END$$

-- Machine agents ------------------------------------------------------------

DROP PROCEDURE IF EXISTS spAddAgent$$
CREATE PROCEDURE spAddAgent(IN p_domain_username_id INT, IN p_machine_name VARCHAR(255),
                            IN p_agent_key VARCHAR(512), IN p_vault_guid VARCHAR(64),
                            IN p_architecture VARCHAR(50), IN p_os VARCHAR(100),
                            IN p_os_version VARCHAR(100), IN p_is_deleted BOOLEAN,
                            IN p_public_key_exp INT, IN p_public_key_mod TEXT,
                            IN p_use_servicenet BOOLEAN, IN p_ipaddress VARCHAR(100),
                            IN p_flavor_id INT, IN p_datacenter VARCHAR(10),
                            IN p_hostserver_type INT, IN p_hostserver_id VARCHAR(100),
                            IN p_hostserver_host_guid VARCHAR(100),
                            IN p_hostserver_ipaddresses VARCHAR(1024), IN p_lub VARCHAR(255))
BEGIN
    DECLARE v_id INT;
    DECLARE v_project INT;

    SELECT COALESCE(cloud_account_id, 0) INTO v_project
    FROM DomainUsername WHERE domain_username_id = p_domain_username_id;

    IF v_project IS NULL THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spAddAgent: unknown domain_username_id';
    END IF;

    INSERT INTO MachineAgent (domain_username_id, project_id, flavor_id, machine_name, agent_key,
                              vault_guid, architecture, OS, OS_version, is_deleted,
                              public_key_exp, public_key_mod, use_servicenet, ipaddress,
                              datacenter, hostserver_type, hostserver_id, hostserver_host_guid,
                              hostserver_ipaddresses, date_created, LUB, LUD)
    VALUES (p_domain_username_id, v_project, p_flavor_id, p_machine_name, p_agent_key,
            p_vault_guid, p_architecture, p_os, p_os_version, COALESCE(p_is_deleted, 0),
            p_public_key_exp, p_public_key_mod, COALESCE(p_use_servicenet, 0), p_ipaddress,
            p_datacenter, p_hostserver_type, p_hostserver_id, p_hostserver_host_guid,
            p_hostserver_ipaddresses, UTC_TIMESTAMP(3), p_lub, UTC_TIMESTAMP(3));

    SET v_id = LAST_INSERT_ID();
    SELECT v_id AS machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spUpdateMachineAgent2$$
CREATE PROCEDURE spUpdateMachineAgent2(IN p_domain_username_id INT, IN p_machine_agent_id INT,
                                       IN p_machine_name VARCHAR(255), IN p_agent_key VARCHAR(512),
                                       IN p_vault_guid VARCHAR(64), IN p_architecture VARCHAR(50),
                                       IN p_os VARCHAR(100), IN p_os_version VARCHAR(100),
                                       IN p_agent_version VARCHAR(50), IN p_public_key_mod TEXT,
                                       IN p_public_key_exp INT, IN p_is_encrypted BOOLEAN,
                                       IN p_encrypted_password TEXT, IN p_is_disabled BOOLEAN,
                                       IN p_is_deleted BOOLEAN, IN p_is_data_deleted BOOLEAN,
                                       IN p_use_servicenet BOOLEAN, IN p_failover_enabled BOOLEAN,
                                       IN p_container_name VARCHAR(255), IN p_datacenter VARCHAR(10),
                                       IN p_storage_provider VARCHAR(20), IN p_storage_location VARCHAR(20),
                                       IN p_storage_location_base_url VARCHAR(512),
                                       IN p_hostserver_ipaddresses VARCHAR(1024), IN p_lub VARCHAR(255),
                                       IN p_hostserver_id VARCHAR(100), IN p_hostserver_type VARCHAR(20),
                                       IN p_cloud_account_id INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM MachineAgent WHERE machine_agent_id = p_machine_agent_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spUpdateMachineAgent2: unknown machine_agent_id';
    END IF;

    -- The caller always sends an empty encrypted password, so an empty value keeps
    -- the stored one.
    UPDATE MachineAgent
    SET machine_name = p_machine_name,
        agent_key = p_agent_key,
        vault_guid = p_vault_guid,
        architecture = p_architecture,
        OS = p_os,
        OS_version = p_os_version,
        agent_version = p_agent_version,
        public_key_mod = p_public_key_mod,
        public_key_exp = p_public_key_exp,
        is_encrypted = COALESCE(p_is_encrypted, is_encrypted),
        encrypted_password = COALESCE(NULLIF(p_encrypted_password, ''), encrypted_password),
        date_disabled = CASE WHEN p_is_disabled = 1 AND is_disabled = 0 THEN UTC_TIMESTAMP(3)
                             WHEN p_is_disabled = 0 THEN NULL ELSE date_disabled END,
        is_disabled = COALESCE(p_is_disabled, is_disabled),
        date_deleted = CASE WHEN p_is_deleted = 1 AND is_deleted = 0 THEN UTC_TIMESTAMP(3)
                            WHEN p_is_deleted = 0 THEN NULL ELSE date_deleted END,
        is_deleted = COALESCE(p_is_deleted, is_deleted),
        is_data_deleted = COALESCE(p_is_data_deleted, is_data_deleted),
        use_servicenet = COALESCE(p_use_servicenet, use_servicenet),
        failover_enabled = COALESCE(p_failover_enabled, failover_enabled),
        container_name = p_container_name,
        datacenter = p_datacenter,
        storage_provider = p_storage_provider,
        storage_location = p_storage_location,
        storage_location_base_url = p_storage_location_base_url,
        hostserver_ipaddresses = p_hostserver_ipaddresses,
        hostserver_id = p_hostserver_id,
        hostserver_type = p_hostserver_type,
        project_id = COALESCE(NULLIF(p_cloud_account_id, 0), project_id),
        LUB = p_lub,
        LUD = UTC_TIMESTAMP(3)
    WHERE machine_agent_id = p_machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spUpdateMachineAgentAsWinService$$
CREATE PROCEDURE spUpdateMachineAgentAsWinService(IN p_domain_username_id INT, IN p_machine_agent_id INT,
                                                  IN p_machine_name VARCHAR(255), IN p_agent_key VARCHAR(512),
                                                  IN p_vault_guid VARCHAR(64), IN p_architecture VARCHAR(50),
                                                  IN p_os VARCHAR(100), IN p_os_version VARCHAR(100),
                                                  IN p_agent_version VARCHAR(50), IN p_public_key_mod TEXT,
                                                  IN p_public_key_exp INT, IN p_is_encrypted BOOLEAN,
                                                  IN p_encrypted_password TEXT, IN p_is_disabled BOOLEAN,
                                                  IN p_is_deleted BOOLEAN, IN p_is_data_deleted BOOLEAN,
                                                  IN p_use_servicenet BOOLEAN, IN p_lub VARCHAR(255),
                                                  IN p_lud DATETIME(3), IN p_date_deleted DATETIME(3))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM MachineAgent WHERE machine_agent_id = p_machine_agent_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spUpdateMachineAgentAsWinService: unknown machine_agent_id';
    END IF;

    UPDATE MachineAgent
    SET machine_name = p_machine_name,
        agent_key = p_agent_key,
        vault_guid = p_vault_guid,
        architecture = p_architecture,
        OS = p_os,
        OS_version = p_os_version,
        agent_version = p_agent_version,
        public_key_mod = p_public_key_mod,
        public_key_exp = p_public_key_exp,
        is_encrypted = COALESCE(p_is_encrypted, is_encrypted),
        encrypted_password = p_encrypted_password,
        date_disabled = CASE WHEN p_is_disabled = 1 AND is_disabled = 0 THEN COALESCE(p_lud, UTC_TIMESTAMP(3))
                             WHEN p_is_disabled = 0 THEN NULL ELSE date_disabled END,
        is_disabled = COALESCE(p_is_disabled, is_disabled),
        -- the deleted date is only kept for an agent that is deleted
        date_deleted = CASE WHEN p_is_deleted = 1 THEN COALESCE(date_deleted, p_date_deleted, UTC_TIMESTAMP(3))
                            ELSE NULL END,
        is_deleted = COALESCE(p_is_deleted, is_deleted),
        is_data_deleted = COALESCE(p_is_data_deleted, is_data_deleted),
        use_servicenet = COALESCE(p_use_servicenet, use_servicenet),
        LUB = p_lub,
        LUD = COALESCE(p_lud, UTC_TIMESTAMP(3))
    WHERE machine_agent_id = p_machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spUpdateMachineAgentForInvalidUsers$$
CREATE PROCEDURE spUpdateMachineAgentForInvalidUsers(IN p_machine_agent_id INT, IN p_lub VARCHAR(255))
BEGIN
    -- The agent's user is no longer valid: disable and mark the agent deleted.
    UPDATE MachineAgent
    SET is_disabled = 1,
        date_disabled = COALESCE(date_disabled, UTC_TIMESTAMP(3)),
        is_deleted = 1,
        date_deleted = COALESCE(date_deleted, UTC_TIMESTAMP(3)),
        LUB = p_lub,
        LUD = UTC_TIMESTAMP(3)
    WHERE machine_agent_id = p_machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spUpdateEncryptionSettings$$
CREATE PROCEDURE spUpdateEncryptionSettings(IN p_machine_agent_id INT, IN p_is_encrypted BOOLEAN, IN p_lub VARCHAR(255))
BEGIN
    UPDATE MachineAgent
    SET is_encrypted = p_is_encrypted, LUB = p_lub, LUD = UTC_TIMESTAMP(3)
    WHERE machine_agent_id = p_machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spUpdateMachineAgentActiveStatus$$
CREATE PROCEDURE spUpdateMachineAgentActiveStatus(IN p_is_disabled BOOLEAN, IN p_machine_agent_id INT, IN p_lub VARCHAR(255))
BEGIN
    -- The caller passes "not active", i.e. the disabled flag.
    UPDATE MachineAgent
    SET date_disabled = CASE WHEN p_is_disabled = 1 THEN COALESCE(date_disabled, UTC_TIMESTAMP(3)) ELSE NULL END,
        is_disabled = p_is_disabled,
        LUB = p_lub,
        LUD = UTC_TIMESTAMP(3)
    WHERE machine_agent_id = p_machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spDeleteMachineAgent$$
CREATE PROCEDURE spDeleteMachineAgent(IN p_machine_agent_id INT, IN p_lub VARCHAR(255))
BEGIN
    UPDATE MachineAgent
    SET is_deleted = 1,
        date_deleted = COALESCE(date_deleted, UTC_TIMESTAMP(3)),
        LUB = p_lub,
        LUD = UTC_TIMESTAMP(3)
    WHERE machine_agent_id = p_machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spMigrateFG2NG$$
CREATE PROCEDURE spMigrateFG2NG(IN p_server_id VARCHAR(100), IN p_next_gen_id VARCHAR(100),
                                IN p_public_ip VARCHAR(100), IN p_tenant_id VARCHAR(50),
                                IN p_lub VARCHAR(255))
BEGIN
    -- Agents of a legacy server move to its next-generation server.
    UPDATE MachineAgent
    SET hostserver_id = COALESCE(NULLIF(p_next_gen_id, ''), hostserver_id),
        ipaddress = COALESCE(NULLIF(p_public_ip, ''), ipaddress),
        hostserver_type = 'OpenStack',
        LUB = p_lub,
        LUD = UTC_TIMESTAMP(3)
    WHERE hostserver_id = p_server_id
      AND (COALESCE(p_tenant_id, '') = '' OR CAST(project_id AS CHAR) = p_tenant_id);
END$$

DROP PROCEDURE IF EXISTS spObscureAgentKey$$
CREATE PROCEDURE spObscureAgentKey(IN p_server_id VARCHAR(100), IN p_lub VARCHAR(255))
BEGIN
    -- The server is gone: its agents' keys no longer match anything.
    UPDATE MachineAgent
    SET agent_key = CONCAT('OBSCURED-', UUID()),
        LUB = p_lub,
        LUD = UTC_TIMESTAMP(3)
    WHERE hostserver_id = p_server_id;
END$$

DROP PROCEDURE IF EXISTS spGetMachineAgentByAgentKey$$
CREATE PROCEDURE spGetMachineAgentByAgentKey(IN p_agent_key VARCHAR(512))
BEGIN
    SELECT * FROM vMachineAgent WHERE agent_key = p_agent_key ORDER BY machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spGetMachineAgentByMachineId$$
CREATE PROCEDURE spGetMachineAgentByMachineId(IN p_machine_agent_id INT)
BEGIN
    SELECT * FROM vMachineAgent WHERE machine_agent_id = p_machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spGetMachineAgentByServerId$$
CREATE PROCEDURE spGetMachineAgentByServerId(IN p_hostserver_id VARCHAR(100))
BEGIN
    -- Live agents first, so the last row read (the one the caller keeps) is the newest live one.
    SELECT * FROM vMachineAgent WHERE hostserver_id = p_hostserver_id
    ORDER BY is_deleted DESC, machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spGetMachineAgentsForProject$$
CREATE PROCEDURE spGetMachineAgentsForProject(IN p_project_id VARCHAR(50))
BEGIN
    SELECT * FROM vMachineAgent
    WHERE CAST(project_id AS CHAR) = p_project_id AND is_deleted = 0
    ORDER BY machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spGetMachineAgentsNotDeleted$$
CREATE PROCEDURE spGetMachineAgentsNotDeleted()
BEGIN
    SELECT * FROM vMachineAgent WHERE is_deleted = 0 ORDER BY machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spGetMachineAgentsWithConfigurations$$
CREATE PROCEDURE spGetMachineAgentsWithConfigurations()
BEGIN
    -- Live agents that have at least one active backup configuration (Backup database).
    SELECT v.* FROM vMachineAgent v
    WHERE v.is_deleted = 0
      AND EXISTS (SELECT 1 FROM Backup.BackupConfiguration b
                  WHERE b.machine_agent_id = v.machine_agent_id
                    AND b.is_active = 1 AND b.is_deleted = 0)
    ORDER BY v.datacenter, v.machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spGetContainerName$$
CREATE PROCEDURE spGetContainerName(IN p_vault_guid VARCHAR(64))
BEGIN
    SELECT container_name FROM MachineAgent WHERE vault_guid = p_vault_guid ORDER BY machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spMigrateAgentBackups$$
CREATE PROCEDURE spMigrateAgentBackups(IN p_src_machine_agent_id INT, IN p_dst_machine_agent_id INT)
BEGIN
    -- The destination takes the source's vault and backup configurations; the
    -- source takes the destination's (empty) vault in exchange.
    DECLARE v_src_vault VARCHAR(64);
    DECLARE v_src_container VARCHAR(255);
    DECLARE v_src_provider VARCHAR(20);
    DECLARE v_src_location VARCHAR(20);
    DECLARE v_src_base_url VARCHAR(512);
    DECLARE v_dst_vault VARCHAR(64);
    DECLARE v_dst_container VARCHAR(255);
    DECLARE v_dst_provider VARCHAR(20);
    DECLARE v_dst_location VARCHAR(20);
    DECLARE v_dst_base_url VARCHAR(512);

    IF (SELECT COUNT(*) FROM MachineAgent
        WHERE machine_agent_id IN (p_src_machine_agent_id, p_dst_machine_agent_id)) <> 2
       OR p_src_machine_agent_id = p_dst_machine_agent_id THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spMigrateAgentBackups: unknown or identical agents';
    END IF;

    SELECT vault_guid, container_name, storage_provider, storage_location, storage_location_base_url
      INTO v_src_vault, v_src_container, v_src_provider, v_src_location, v_src_base_url
    FROM MachineAgent WHERE machine_agent_id = p_src_machine_agent_id;
    SELECT vault_guid, container_name, storage_provider, storage_location, storage_location_base_url
      INTO v_dst_vault, v_dst_container, v_dst_provider, v_dst_location, v_dst_base_url
    FROM MachineAgent WHERE machine_agent_id = p_dst_machine_agent_id;

    UPDATE MachineAgent
    SET vault_guid = v_src_vault, container_name = v_src_container,
        storage_provider = v_src_provider, storage_location = v_src_location,
        storage_location_base_url = v_src_base_url, LUD = UTC_TIMESTAMP(3)
    WHERE machine_agent_id = p_dst_machine_agent_id;
    UPDATE MachineAgent
    SET vault_guid = v_dst_vault, container_name = v_dst_container,
        storage_provider = v_dst_provider, storage_location = v_dst_location,
        storage_location_base_url = v_dst_base_url, LUD = UTC_TIMESTAMP(3)
    WHERE machine_agent_id = p_src_machine_agent_id;

    UPDATE Backup.BackupConfiguration
    SET machine_agent_id = p_dst_machine_agent_id
    WHERE machine_agent_id = p_src_machine_agent_id;

    SELECT p_src_machine_agent_id AS source_machine_agent_id,
           p_dst_machine_agent_id AS destination_machine_agent_id;
END$$

-- Agent log uploads ---------------------------------------------------------

DROP PROCEDURE IF EXISTS spCreateLogUploadRequest$$
CREATE PROCEDURE spCreateLogUploadRequest(IN p_machine_agent_id INT, IN p_request_id VARCHAR(100),
                                          IN p_file_path VARCHAR(1024), IN p_current_state VARCHAR(20),
                                          IN p_lub VARCHAR(255))
BEGIN
    -- The state arrives as a number here (enum) and as a name on update; both parse back.
    INSERT INTO AgentLogUploadRequest (request_id, machine_agent_id, file_path, current_state, LUB, LUD)
    VALUES (p_request_id, p_machine_agent_id, p_file_path, p_current_state, p_lub, UTC_TIMESTAMP(3));
END$$

DROP PROCEDURE IF EXISTS spUpdateLogUploadRequest$$
CREATE PROCEDURE spUpdateLogUploadRequest(IN p_request_id VARCHAR(100), IN p_current_state VARCHAR(20), IN p_lub VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM AgentLogUploadRequest WHERE request_id = p_request_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spUpdateLogUploadRequest: unknown request_id';
    END IF;
    UPDATE AgentLogUploadRequest
    SET current_state = p_current_state, LUB = p_lub, LUD = UTC_TIMESTAMP(3)
    WHERE request_id = p_request_id;
END$$

DROP PROCEDURE IF EXISTS spGetAgentLogFiles$$
CREATE PROCEDURE spGetAgentLogFiles(IN p_machine_agent_id INT)
BEGIN
    SELECT request_id, file_path, current_state, machine_agent_id, LUD AS lud, LUB AS lub
    FROM AgentLogUploadRequest
    WHERE machine_agent_id = p_machine_agent_id
    ORDER BY LUD DESC;
END$$

DROP PROCEDURE IF EXISTS spGetAgentLogFile$$
CREATE PROCEDURE spGetAgentLogFile(IN p_machine_agent_id INT, IN p_request_id VARCHAR(100))
BEGIN
    SELECT request_id, file_path, current_state, machine_agent_id, LUD AS lud, LUB AS lub
    FROM AgentLogUploadRequest
    WHERE machine_agent_id = p_machine_agent_id AND request_id = p_request_id;
END$$

-- Agent configuration -------------------------------------------------------

DROP PROCEDURE IF EXISTS spInsertUpdateAgentLevelLogging$$
CREATE PROCEDURE spInsertUpdateAgentLevelLogging(IN p_machine_agent_id INT, IN p_logging_level_id INT, IN p_lub VARCHAR(255))
BEGIN
    INSERT INTO AgentLoggingLevel (machine_agent_id, logging_level_id, LUB, LUD)
    VALUES (p_machine_agent_id, p_logging_level_id, p_lub, UTC_TIMESTAMP(3))
    ON DUPLICATE KEY UPDATE logging_level_id = p_logging_level_id, LUB = p_lub, LUD = UTC_TIMESTAMP(3);
END$$

DROP PROCEDURE IF EXISTS spGetAgentLoggingLevelSettings$$
CREATE PROCEDURE spGetAgentLoggingLevelSettings(IN p_agent_key VARCHAR(512))
BEGIN
    -- logging_level_id NULL means "use the default".
    SELECT a.machine_agent_id, l.logging_level_id
    FROM MachineAgent a
    LEFT JOIN AgentLoggingLevel l ON l.machine_agent_id = a.machine_agent_id
    WHERE a.agent_key = p_agent_key AND a.is_deleted = 0;
END$$

DROP PROCEDURE IF EXISTS spGetAgentDiskSpaceSettings$$
CREATE PROCEDURE spGetAgentDiskSpaceSettings(IN p_agent_key VARCHAR(512))
BEGIN
    -- Per task: the agent's own value, else the default (machine_agent_id 0).
    SELECT d.task_name,
           COALESCE((SELECT s.min_space FROM AgentDiskSpaceSetting s
                     JOIN MachineAgent a ON a.machine_agent_id = s.machine_agent_id
                     WHERE a.agent_key = p_agent_key AND s.task_name = d.task_name
                     LIMIT 1), d.min_space) AS min_space
    FROM AgentDiskSpaceSetting d
    WHERE d.machine_agent_id = 0
    ORDER BY d.task_name;
END$$

DROP PROCEDURE IF EXISTS spGetPollingIntervalSettings$$
CREATE PROCEDURE spGetPollingIntervalSettings()
BEGIN
    SELECT type_id AS polling_type_id, value FROM AgentTimingSetting
    WHERE category = 'PollingInterval' ORDER BY type_id;
END$$

DROP PROCEDURE IF EXISTS spGetPollingTimeoutSettings$$
CREATE PROCEDURE spGetPollingTimeoutSettings()
BEGIN
    SELECT type_id AS polling_type_id, value FROM AgentTimingSetting
    WHERE category = 'PollingTimeout' ORDER BY type_id;
END$$

DROP PROCEDURE IF EXISTS spGetHeartbeatIntervalSettings$$
CREATE PROCEDURE spGetHeartbeatIntervalSettings()
BEGIN
    SELECT type_id AS heartbeat_type_id, value FROM AgentTimingSetting
    WHERE category = 'HeartbeatInterval' ORDER BY type_id;
END$$

-- Name spelled as the caller spells it.
DROP PROCEDURE IF EXISTS spGetHearbeatTimeoutSettings$$
CREATE PROCEDURE spGetHearbeatTimeoutSettings()
BEGIN
    SELECT type_id AS heartbeat_type_id, value FROM AgentTimingSetting
    WHERE category = 'HeartbeatTimeout' ORDER BY type_id;
END$$

-- Data eraser ---------------------------------------------------------------

DROP PROCEDURE IF EXISTS spGetInactiveAgentsToDelete$$
CREATE PROCEDURE spGetInactiveAgentsToDelete(IN p_num_days INT)
BEGIN
    -- Live agents disabled (inactive) for at least p_num_days days.
    SELECT * FROM vMachineAgent
    WHERE is_deleted = 0 AND is_disabled = 1
      AND COALESCE(date_disabled, LUD) <= UTC_TIMESTAMP(3) - INTERVAL p_num_days DAY
    ORDER BY machine_agent_id;
END$$

DROP PROCEDURE IF EXISTS spGetContainersToErase$$
CREATE PROCEDURE spGetContainersToErase(IN p_num_days INT)
BEGIN
    -- Agents deleted at least p_num_days days ago whose cloud data is still there.
    SELECT * FROM vMachineAgent
    WHERE is_deleted = 1 AND is_data_deleted = 0
      AND COALESCE(date_deleted, LUD) <= UTC_TIMESTAMP(3) - INTERVAL p_num_days DAY
    ORDER BY machine_agent_id;
END$$

-- Cleanups ------------------------------------------------------------------

DROP PROCEDURE IF EXISTS spInsertCleanUpReport$$
CREATE PROCEDURE spInsertCleanUpReport(IN p_machine_agent_id INT, IN p_current_state INT, IN p_lub VARCHAR(255))
BEGIN
    DECLARE v_id INT;
    IF NOT EXISTS (SELECT 1 FROM MachineAgent WHERE machine_agent_id = p_machine_agent_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spInsertCleanUpReport: unknown machine_agent_id';
    END IF;
    INSERT INTO CleanupReport (machine_agent_id, current_state, LUB, LUD)
    VALUES (p_machine_agent_id, p_current_state, p_lub, UTC_TIMESTAMP(3));
    SET v_id = LAST_INSERT_ID();
    SELECT v_id AS cleanup_id;
END$$

DROP PROCEDURE IF EXISTS spUpdateCleanUpReport$$
CREATE PROCEDURE spUpdateCleanUpReport(IN p_cleanup_id INT, IN p_machine_agent_id INT,
                                       IN p_current_state INT, IN p_reason TEXT,
                                       IN p_file_bytes_before BIGINT, IN p_file_bytes_after BIGINT,
                                       IN p_protected_bytes BIGINT, IN p_started_time DATETIME(3),
                                       IN p_ended_time DATETIME(3), IN p_diagnostics TEXT,
                                       IN p_lub VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM CleanupReport WHERE cleanup_id = p_cleanup_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spUpdateCleanUpReport: unknown cleanup_id';
    END IF;
    UPDATE CleanupReport
    SET machine_agent_id = p_machine_agent_id,
        current_state = p_current_state,
        reason = p_reason,
        file_bytes_before = COALESCE(p_file_bytes_before, 0),
        file_bytes_after = COALESCE(p_file_bytes_after, 0),
        protected_bytes = COALESCE(p_protected_bytes, 0),
        started_time = p_started_time,
        ended_time = p_ended_time,
        diagnostics = p_diagnostics,
        LUB = p_lub,
        LUD = UTC_TIMESTAMP(3)
    WHERE cleanup_id = p_cleanup_id;
END$$

DROP PROCEDURE IF EXISTS spUpdateCleanUpReportState$$
CREATE PROCEDURE spUpdateCleanUpReportState(IN p_cleanup_id INT, IN p_current_state INT, IN p_lub VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM CleanupReport WHERE cleanup_id = p_cleanup_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spUpdateCleanUpReportState: unknown cleanup_id';
    END IF;
    -- InProgress (3) stamps the start time.
    UPDATE CleanupReport
    SET started_time = CASE WHEN p_current_state = 3 AND started_time IS NULL THEN UTC_TIMESTAMP(3) ELSE started_time END,
        current_state = p_current_state,
        LUB = p_lub,
        LUD = UTC_TIMESTAMP(3)
    WHERE cleanup_id = p_cleanup_id;
END$$

DROP PROCEDURE IF EXISTS spInsertCleanupErrorReport$$
CREATE PROCEDURE spInsertCleanupErrorReport(IN p_cleanup_id INT, IN p_list_index INT, IN p_error_type INT,
                                            IN p_exception_desc TEXT, IN p_exception_details TEXT,
                                            IN p_exception_code INT, IN p_path VARCHAR(4096),
                                            IN p_lub VARCHAR(255))
BEGIN
    INSERT INTO CleanupReportErrorList (cleanup_id, list_index, error_type, exception_desc,
                                        exception_details, exception_code, path, LUB, LUD)
    VALUES (p_cleanup_id, p_list_index, p_error_type, p_exception_desc, p_exception_details,
            COALESCE(p_exception_code, 0), p_path, p_lub, UTC_TIMESTAMP(3));
END$$

DROP PROCEDURE IF EXISTS spInsertCleanupSnapshot$$
CREATE PROCEDURE spInsertCleanupSnapshot(IN p_snapshot_id INT, IN p_cleanup_id INT, IN p_lub VARCHAR(255))
BEGIN
    INSERT INTO CleanupSnapshot (cleanup_id, snapshot_id, LUB, LUD)
    VALUES (p_cleanup_id, p_snapshot_id, p_lub, UTC_TIMESTAMP(3))
    ON DUPLICATE KEY UPDATE LUB = p_lub, LUD = UTC_TIMESTAMP(3);
END$$

DROP PROCEDURE IF EXISTS spGetCleanup$$
CREATE PROCEDURE spGetCleanup(IN p_cleanup_id INT)
BEGIN
    SELECT cleanup_id, machine_agent_id, current_state, LUB, LUD
    FROM CleanupReport WHERE cleanup_id = p_cleanup_id;
END$$

DROP PROCEDURE IF EXISTS spGetCleanupErrorList$$
CREATE PROCEDURE spGetCleanupErrorList(IN p_cleanup_id INT)
BEGIN
    SELECT e.cleanup_report_error_list_id, e.cleanup_id, e.list_index, e.error_type,
           e.exception_desc, e.exception_details, e.exception_code, e.path, e.LUB, e.LUD,
           COALESCE(t.error_dec, '') AS error_dec
    FROM CleanupReportErrorList e
    LEFT JOIN CleanupErrorType t ON t.error_type = e.error_type
    WHERE e.cleanup_id = p_cleanup_id
    ORDER BY e.list_index;
END$$

DROP PROCEDURE IF EXISTS spGetCleanupsQueued$$
CREATE PROCEDURE spGetCleanupsQueued(IN p_machine_agent_id INT)
BEGIN
    -- StartRequested (1) and Queued (2).
    SELECT * FROM vCleanupReport
    WHERE machine_agent_id = p_machine_agent_id AND current_state IN (1, 2)
    ORDER BY id;
END$$

DROP PROCEDURE IF EXISTS spGetCleanupsRunning$$
CREATE PROCEDURE spGetCleanupsRunning(IN p_machine_agent_id INT)
BEGIN
    -- InProgress (3).
    SELECT * FROM vCleanupReport
    WHERE machine_agent_id = p_machine_agent_id AND current_state = 3
    ORDER BY id;
END$$

-- E-mail reporting ----------------------------------------------------------

DROP PROCEDURE IF EXISTS spSetEmailReportingPreference$$
CREATE PROCEDURE spSetEmailReportingPreference(IN p_domain_username_id INT, IN p_daily INT,
                                               IN p_weekly INT, IN p_email_address VARCHAR(255),
                                               IN p_lub VARCHAR(255))
BEGIN
    INSERT INTO EmailReportingPreference (domain_username_id, is_subscribed_daily,
                                          is_subscribed_weekly, email_address, LUB, LUD)
    VALUES (p_domain_username_id, p_daily <> 0, p_weekly <> 0, p_email_address, p_lub, UTC_TIMESTAMP(3))
    ON DUPLICATE KEY UPDATE is_subscribed_daily = p_daily <> 0,
                            is_subscribed_weekly = p_weekly <> 0,
                            email_address = p_email_address,
                            LUB = p_lub, LUD = UTC_TIMESTAMP(3);
END$$

DROP PROCEDURE IF EXISTS spGetEmailReportingPreference$$
CREATE PROCEDURE spGetEmailReportingPreference(IN p_domain_username_id INT)
BEGIN
    SELECT is_subscribed_daily, is_subscribed_weekly, email_address
    FROM EmailReportingPreference
    WHERE domain_username_id = p_domain_username_id;
END$$

DROP PROCEDURE IF EXISTS spGetEmailsForDailyCloudReporting$$
CREATE PROCEDURE spGetEmailsForDailyCloudReporting()
BEGIN
    SELECT u.cloud_account_id, p.email_address
    FROM EmailReportingPreference p
    JOIN DomainUsername u ON u.domain_username_id = p.domain_username_id
    WHERE p.is_subscribed_daily = 1 AND u.is_active = 1
      AND u.cloud_account_id IS NOT NULL AND COALESCE(p.email_address, '') <> ''
    ORDER BY u.cloud_account_id, p.email_address;
END$$

DROP PROCEDURE IF EXISTS spGetEmailsForWeeklyCloudReporting$$
CREATE PROCEDURE spGetEmailsForWeeklyCloudReporting()
BEGIN
    SELECT u.cloud_account_id, p.email_address
    FROM EmailReportingPreference p
    JOIN DomainUsername u ON u.domain_username_id = p.domain_username_id
    WHERE p.is_subscribed_weekly = 1 AND u.is_active = 1
      AND u.cloud_account_id IS NOT NULL AND COALESCE(p.email_address, '') <> ''
    ORDER BY u.cloud_account_id, p.email_address;
END$$

DELIMITER ;

-- ---------------------------------------------------------------------------
-- Seed rows
-- ---------------------------------------------------------------------------

INSERT IGNORE INTO Datacenter (code, region, dcSuffix, name) VALUES
    ('DFW', 'US', 'DFW1', 'Dallas'),
    ('LON', 'UK', 'LON3', 'London');

INSERT IGNORE INTO CloudAccount (cloud_account_id, is_active, LUB) VALUES
    (900000, 1, 'SEED'),
    (900001, 1, 'SEED'),
    (900002, 1, 'SEED');

-- group_id: 3 = WinServices (service accounts), 4 = NonManagedCloudUser (customers).
-- Cloud users live in the domain of setting Dorrevio_DefaultDomain (CLOUD), service
-- users in the domain of setting DomainAdmin (DORREVIO).
INSERT IGNORE INTO DomainUsername (domain_username_id, domain_name, username, group_id,
                                   cloud_account_id, is_active, is_privileged,
                                   default_datacenter, LUB) VALUES
    (10000, 'DORREVIO', 'qbilling', 3, 900000, 1, 0, NULL,  'SEED'),
    (10001, 'CLOUD',    'alice',    4, 900001, 1, 0, 'DFW', 'SEED'),
    (10002, 'CLOUD',    'bob',      4, 900002, 1, 0, 'DFW', 'SEED');

-- Service accounts get every feature, customers the backup features.
INSERT IGNORE INTO GroupFeature (group_id, feature_id) VALUES
    (3, 100), (3, 101), (3, 102), (3, 103), (3, 104), (3, 105), (3, 106), (3, 107),
    (3, 108), (3, 109), (3, 110), (3, 111), (3, 112), (3, 113), (3, 200), (3, 201),
    (3, 300), (3, 400), (3, 401), (3, 402), (3, 403), (3, 404), (3, 405), (3, 406), (3, 407),
    (1, 100), (1, 101), (1, 102), (1, 103), (1, 104), (1, 105), (1, 106), (1, 107),
    (1, 108), (1, 109), (1, 110), (1, 111), (1, 112), (1, 113),
    (4, 100), (4, 101), (4, 102), (4, 103), (4, 104), (4, 105), (4, 106), (4, 107),
    (4, 108), (4, 109), (4, 110), (4, 111), (4, 112), (4, 113);

-- qbilling's password "qbilling-pass", hashed with Hashing.SHAHash and the
-- PasswordVerification setting (dev-password-verification-9a41).
INSERT IGNORE INTO AppUser (app_user_id, username, password_hash, is_active, LUB) VALUES
    (1, 'qbilling', 'ZVNWdEY4OGlTbFI4T2FUakluYThYUmlRM3A2dUo1cGRuNGRGYU05SzQ0NnhmSGpUeUVwUmJCMzZoQWdVdXFDcnRaNEdqTnJCMDI2SUJkR29YVmhac0dSbGRpMXdZWE56ZDI5eVpDMTJaWEpwWm1sallYUnBiMjR0T1dFME1RPT0=', 1, 'SEED');

-- Agents 1 (alice, DFW), 2 (alice, LON), 3 (bob, DFW). agent_key is the hashed key
-- (Hashing.SHAHash of "agent-key-1/2/3" with the AppSalt / PasswordVerification value).
-- flavor_id 3 = DorrevioCloudServer; hostserver_type 2 = OpenStack.
INSERT IGNORE INTO MachineAgent (machine_agent_id, domain_username_id, project_id, flavor_id,
        machine_name, agent_key, vault_guid, architecture, OS, OS_version, agent_version,
        public_key_mod, public_key_exp, is_encrypted, is_disabled, is_deleted, is_data_deleted,
        use_servicenet, failover_enabled, datacenter, ipaddress, container_name,
        storage_provider, storage_location, storage_location_base_url,
        hostserver_id, hostserver_host_guid, hostserver_type, hostserver_ipaddresses, LUB) VALUES
    (1, 10001, 900001, 3, 'alice-web-dfw',
     'YWZNamxMdTlpTEtYQ2ZBU0ZReVZHTmhkUk9RWm9mMWM4TXRIMnd3eWFFR0dobzFiSGk4aXJvYkRueFRtMHM2R0s5Q3hsVmZlTWtNRVpKeWpOVVloMjJSbGRpMXdZWE56ZDI5eVpDMTJaWEpwWm1sallYUnBiMjR0T1dFME1RPT0=',
     '6f1c2a10-0001-4a51-9d0e-1a2b3c4d5e01', '64-bit', 'Linux', 'Debian 12', '2.1.0',
     'C3A5F0D2B7E94C1A', 65537, 0, 0, 0, 0, 0, 0, 'DFW', '10.0.0.11',
     'dorrevio_vault_6f1c2a10-0001-4a51-9d0e-1a2b3c4d5e01', 'CF', 'DFW', '',
     'srv-alice-dfw-0001', 'host-alice-dfw-0001', 'OpenStack', '10.0.0.11', 'SEED'),
    (2, 10001, 900001, 3, 'alice-db-lon',
     'cGlsRWtCOXlEenVnL0lTUDJCaU0wT2Y4cUNZbVVKSUlBdkxBQjEzMlhmSWNYVFRxOHlOQlpNTlA3QmpOcTFBSmVsdStpZWhjYTMxSnlFNFpkazdBZG1SbGRpMXdZWE56ZDI5eVpDMTJaWEpwWm1sallYUnBiMjR0T1dFME1RPT0=',
     '6f1c2a10-0002-4a51-9d0e-1a2b3c4d5e02', '64-bit', 'Linux', 'Debian 12', '2.1.0',
     'D4B6A1E3C8F05D2B', 65537, 0, 0, 0, 0, 0, 0, 'LON', '10.0.1.12',
     'dorrevio_vault_6f1c2a10-0002-4a51-9d0e-1a2b3c4d5e02', 'CF', 'LON', '',
     'srv-alice-lon-0002', 'host-alice-lon-0002', 'OpenStack', '10.0.1.12', 'SEED'),
    (3, 10002, 900002, 3, 'bob-app-dfw',
     'YXd0ckh4Ny9pNnU2amZVRkNYS2ZTcjlRS3kyTlhoSFdxSWNuMGh0TnRHVFcwWmhoRFpybHA1ZHA0Ym05eXF3WllqaXBabm53MVdEWGtGNElWaFptUG1SbGRpMXdZWE56ZDI5eVpDMTJaWEpwWm1sallYUnBiMjR0T1dFME1RPT0=',
     '6f1c2a10-0003-4a51-9d0e-1a2b3c4d5e03', '64-bit', 'Linux', 'Debian 12', '2.1.0',
     'E5C7B2F4D9A16E3C', 65537, 0, 0, 0, 0, 0, 0, 'DFW', '10.0.0.13',
     'dorrevio_vault_6f1c2a10-0003-4a51-9d0e-1a2b3c4d5e03', 'CF', 'DFW', '',
     'srv-bob-dfw-0003', 'host-bob-dfw-0003', 'OpenStack', '10.0.0.13', 'SEED');

-- Entity types (ENTITY): 2 = MachineAgent, 3 = BackupConfiguration, 6 = User.
-- Backup configurations 1 and 2 (Backup database) belong to agents 1 and 2.
INSERT IGNORE INTO DirectObjectReference (domain_username_id, entity_type_id, entity_id,
                                          cloud_account_id, LUB) VALUES
    (10000, 6, 10000, '900000', 'SEED'),
    (10001, 6, 10001, '900001', 'SEED'),
    (10002, 6, 10002, '900002', 'SEED'),
    (10001, 2, 1, '900001', 'SEED'),
    (10001, 2, 2, '900001', 'SEED'),
    (10002, 2, 3, '900002', 'SEED'),
    (10001, 3, 1, '900001', 'SEED'),
    (10001, 3, 2, '900001', 'SEED');

INSERT IGNORE INTO EmailReportingPreference (domain_username_id, is_subscribed_daily,
                                             is_subscribed_weekly, email_address, LUB) VALUES
    (10001, 1, 1, 'alice@example.test', 'SEED'),
    (10002, 0, 1, 'bob@example.test', 'SEED');

-- Defaults of ConfigurationDataAccess (MB and ms).
INSERT IGNORE INTO AgentDiskSpaceSetting (machine_agent_id, task_name, min_space) VALUES
    (0, 'Backup', 100), (0, 'Restore', 100), (0, 'Cleanup', 100);

INSERT IGNORE INTO AgentTimingSetting (category, type_id, value) VALUES
    ('PollingInterval',   1, 10000), ('PollingInterval',   2, 1000),  ('PollingInterval',   3, 300),
    ('PollingTimeout',    1, 90000), ('PollingTimeout',    2, 60000), ('PollingTimeout',    3, 40000),
    ('HeartbeatInterval', 1, 3600000), ('HeartbeatInterval', 2, 1000), ('HeartbeatInterval', 3, 1000),
    ('HeartbeatTimeout',  1, 0),     ('HeartbeatTimeout',  2, 75000), ('HeartbeatTimeout',  3, 75000);

-- Settings of the Development environment. The *_Password rows in WebsiteSettingsDataAccess's
-- encrypted list, and MAILGUN_API_KEY (with MAILGUN_API_KEY_VECTOR as its secret), hold Crypto
-- ciphertext made with the HashingSalt value; the plain passwords are '<username>-pass' and key-test.
-- S3AgentLogsAccessKey is Crypto ciphertext made with the AppSalt value (plain: dev-log-key). The
-- settings that name the one user a gate lets through (ADMIN_DOMAINNAME, CLOUD_DOMAIN_API_CONNECTING_USERNAME,
-- DiffAgentUserName, MachineAgent_Service_Username, RAXCLOUD_END_USER, ...) name the service user qbilling.
REPLACE INTO WebsiteSetting (env, culture, the_key, the_value, LUB) VALUES
    ('Development', '', 'Dorrevio_CloudAuth_API', 'http://127.0.0.1:8091/identity/v2.0', 'seed'),
    ('Development', '', 'Dorrevio_CloudAuth_API_Internal', 'http://127.0.0.1:8091/identity/v2.0', 'seed'),
    ('Development', '', 'Cloud_Auth_Admin_UserName', 'qbilling', 'seed'),
    ('Development', '', 'Cloud_Auth_Admin_Password', 'qbilling-pass', 'seed'),
    ('Development', '', 'Dorrevio_GlobalAuth_AdminAPI_Endpoint', 'http://127.0.0.1:8091/globalauth/v2.0', 'seed'),
    ('Development', '', 'Global_Auth_Admin_UserName', 'zed', 'seed'),
    ('Development', '', 'Global_Auth_Admin_Password', 'zed-pass', 'seed'),
    ('Development', '', 'CloudAuth2_ServiceCatalog_CloudFiles_Name', 'cloudFiles', 'seed'),
    ('Development', '', 'CloudAuth2_ServiceCatalog_CloudFiles_Type', 'object-store', 'seed'),
    ('Development', '', 'CloudAuth2_ServiceCatalog_OpenStackServers_Name', 'cloudServersOpenStack', 'seed'),
    ('Development', '', 'CloudAuth2_ServiceCatalog_OpenStackServers_Type', 'compute', 'seed'),
    ('Development', '', 'CloudAuth2_ServiceCatalog_CloudServers_Name', 'cloudServers', 'seed'),
    ('Development', '', 'CloudAuth2_ServiceCatalog_CloudServers_Type', 'compute', 'seed'),
    ('Development', '', 'CloudAuth2_ServiceCatalog_CloudDatabases_Name', 'cloudDatabases', 'seed'),
    ('Development', '', 'CloudAuth2_ServiceCatalog_CloudDatabases_Type', 'rax:database', 'seed'),
    ('Development', '', 'CLOUD_FILE_DATA_SERVICE_BASE_URL', 'http://127.0.0.1:8091/cloudfiles', 'seed'),
    ('Development', '', 'ATOM_HOPPER_INTERNAL_URL', 'http://127.0.0.1:8091/atomhopper/billing', 'seed'),
    ('Development', '', 'ATOM_HOPPER_API_URL', 'http://127.0.0.1:8091/atomhopper/billing', 'seed'),
    ('Development', '', 'Dorrevio_Billing_AtomHopper_EndPoint', 'http://127.0.0.1:8091/atomhopper/billing', 'seed'),
    ('Development', '', 'Legacy_CloudServers_Url', 'http://127.0.0.1:8091/servers', 'seed'),
    ('Development', '', 'RSE_HOST', '127.0.0.1:8091/rse', 'seed'),
    ('Development', '', 'RSE_USE_SSL', 'false', 'seed'),
    ('Development', '', 'RSEHost', '127.0.0.1:8091/rse', 'seed'),
    ('Development', '', 'RSEUseHttps', 'false', 'seed'),
    ('Development', '', 'USER_AGENT', 'Dorrevio/1.0', 'seed'),
    ('Development', '', 'HashingSalt', 'dev-hashing-salt-5c7e', 'seed'),
    ('Development', '', 'PasswordVerification', 'dev-password-verification-9a41', 'seed'),
    ('Development', '', 'AppSalt', 'dev-password-verification-9a41', 'seed'),
    ('Development', '', 'DomainAdmin', 'DORREVIO', 'seed'),
    ('Development', '', 'Dorrevio_DefaultDomain', 'CLOUD', 'seed'),
    ('Development', '', 'CFVolumePrefix', 'dorrevio_vault_', 'seed'),
    ('Development', '', 'CF_BACKUP_OBJECT_PREFIX', 'backup_', 'seed'),
    ('Development', '', 'BackupVolumePrefix', 'dorrevio_vault_', 'seed'),
    ('Development', '', 'ERROR_NOTIFICATION_EMAIL_FROM_ADDRESS', 'noreply@example.test', 'seed'),
    ('Development', '', 'ERROR_NOTIFICATION_EMAIL_SENDER_NAME', 'Dorrevio', 'seed'),
    ('Development', '', 'EMAIL_NOTIFICATION_ADDRESS', 'noreply@example.test', 'seed'),
    ('Development', '', 'EMAIL_NOTIFICATION_NAME', 'Dorrevio', 'seed'),
    ('Development', '', 'Mail_SenderName', 'Dorrevio', 'seed'),
    ('Development', '', 'Mail_SenderAddress', 'noreply@example.test', 'seed'),
    ('Development', '', 'MAILGUN_DOMAIN', 'mg.example.test', 'seed'),
    ('Development', '', 'MAILGUN_API_KEY', 'EAAAAHRx7ayJSspQIKuxiG+PFzxgkAA3kJ8WfutJqzDfv8Mu', 'seed'),
    ('Development', '', 'MAILGUN_API_KEY_VECTOR', 'dev-mailgun-vector-31d2', 'seed'),
    ('Development', '', 'Mailgun_Username', 'api', 'seed'),
    ('Development', '', 'Mailgun_APIKey', 'key-test', 'seed'),
    ('Development', '', 'BillingTriggers_Username', 'qbilling', 'seed'),
    ('Development', '', 'BillingTriggers_Password', 'EAAAAFVtwJ9Rv73uEvFTMOxOuZYDPuTUSmoTGK7SveGn/vCl', 'seed'),
    ('Development', '', 'BillingService_Username', 'billingservice', 'seed'),
    ('Development', '', 'BillingService_Password', 'EAAAAIaB0Bgo21B5y89uvEyt/+Ti4YZHf0y1ynsiH/ruJjgOYQQtNBTy/XQohVi3tv3ARw==', 'seed'),
    ('Development', '', 'CloudReportingService_Username', 'cloudreportingservice', 'seed'),
    ('Development', '', 'CloudReportingService_Password', 'EAAAAPKsCFBqsAES3vM55fizjfODIxHjX8IJuNhOX9VYBlu9pab7MkPFyzMxWIn4bQ57Tw==', 'seed'),
    ('Development', '', 'DataEraserService_Username', 'dataeraserservice', 'seed'),
    ('Development', '', 'DataEraserService_Password', 'EAAAADS1kJf2lpgaJ5eNj/fxV7P0Ry2QuXnwI8HMqcJAiOJ9+RaFwLSy0By68xHtU9pzUg==', 'seed'),
    ('Development', '', 'WatchdogService_Username', 'watchdogservice', 'seed'),
    ('Development', '', 'WatchdogService_Password', 'EAAAALbjdoz86SihDH8XEcgm7ZSNR5Lqm9DaKeEVF3EcfsGf4CLoJpbEFpFfwey4tGXKDw==', 'seed'),
    ('Development', '', 'ContainerAuditService_Username', 'containerauditservice', 'seed'),
    ('Development', '', 'ContainerAuditService_Password', 'EAAAAAQXUDiV7SbTAs6DQHIqpX/CpbYg71cUPUu6sdQ2WgpHi5Fzl94wiAEcUTiXqbUVXA==', 'seed'),
    ('Development', '', 'FeederDigestService_Username', 'feederdigestservice', 'seed'),
    ('Development', '', 'FeederDigestService_Password', 'EAAAAMdPMlQ93wUwtHwTgAqLcP071ZANfSIvmtiL2cBINNDZ6f/zBa8aslFk1XsDGDSajw==', 'seed'),
    ('Development', '', 'RAXCLOUD_MONGODB_CONNECTING_USERNAME', 'qbilling', 'seed'),
    ('Development', '', 'CONNECTING_DOMAIN_USERNAME', 'qbilling', 'seed'),
    ('Development', '', 'ADMIN_DOMAINNAME', 'qbilling', 'seed'),
    ('Development', '', 'ADMIN_USERNAME', 'qbilling', 'seed'),
    ('Development', '', 'AdminUserName', 'qbilling', 'seed'),
    ('Development', '', 'ADVANCED_BACKUP_ALERTS_SENDER_EMAIL', 'alerts@example.test', 'seed'),
    ('Development', '', 'ADVANCED_BACKUP_ALERTS_SENDER_NAME', 'Dorrevio Alerts', 'seed'),
    ('Development', '', 'API_EmailClient_Email', 'reports@example.test', 'seed'),
    ('Development', '', 'API_EmailClient_Username', 'Dorrevio Reports', 'seed'),
    ('Development', '', 'REPORT_EMAIL_ID', 'reports@example.test', 'seed'),
    ('Development', '', 'REPORT_EMAIL_NAME', 'Dorrevio Reports', 'seed'),
    ('Development', '', 'SYSTEM_EMAIL', 'Dorrevio', 'seed'),
    ('Development', '', 'SYSTEM_EMAIL_ADDRESS', 'noreply@example.test', 'seed'),
    ('Development', '', 'APP_KEY', 'dorrevio-api', 'seed'),
    ('Development', '', 'MACHINE_AGENT_UUID', '00000000-0000-4000-8000-000000000001', 'seed'),
    ('Development', '', 'RSE_UUID', '00000000-0000-4000-8000-000000000001', 'seed'),
    ('Development', '', 'RSE_VERSION', '1', 'seed'),
    ('Development', '', 'RSE_MODE', 'normal', 'seed'),
    ('Development', '', 'RSE_SCOPE', 'dev-rse-scope-salt', 'seed'),
    ('Development', '', 'RSE_SECURE', 'false', 'seed'),
    ('Development', '', 'RSE_JWT_HASHING_SECRET', 'dev-rse-jwt-secret', 'seed'),
    ('Development', '', 'AgentLogFileUploadAccessKey', 'dev-log-key', 'seed'),
    ('Development', '', 'AgentLogFileUploadPath', 'http://127.0.0.1:8091/cloudfiles/agentlogs', 'seed'),
    ('Development', '', 'LogUpload_AccountKey', 'dev-log-key', 'seed'),
    ('Development', '', 'S3AGENTLOGS', 'http://127.0.0.1:8091/cloudfiles/agentlogs', 'seed'),
    ('Development', '', 'S3AgentLogsAccessKey', 'EAAAANOFo12hYtvF/hUSe+OvJeMkXA7SoGx1QC0YEYWEDQny', 'seed'),
    ('Development', '', 'BACKUP_VAULT_SETTINGS_FILE_PATH', 'settings/vault.yaml', 'seed'),
    ('Development', '', 'BestSchedulerExceptionProcessorUsername', 'bestscheduler', 'seed'),
    ('Development', '', 'CLOUD_DOMAIN_API_CONNECTING_USERNAME', 'qbilling', 'seed'),
    ('Development', '', 'DiffAgentUserName', 'qbilling', 'seed'),
    ('Development', '', 'FirstGenVaultUploadUsername', 'firstgenvaultupload', 'seed'),
    ('Development', '', 'FirstGenWorkFlowProcsesorUsername', 'firstgenworkflow', 'seed'),
    ('Development', '', 'MachineAgent_Service_Username', 'qbilling', 'seed'),
    ('Development', '', 'ObjectReferenceExceptionUsername', 'objectreferenceexception', 'seed'),
    ('Development', '', 'PortalDefaultDomainUserName', 'dataeraserservice', 'seed'),
    ('Development', '', 'RAXCLOUD_END_USER', 'qbilling', 'seed'),
    ('Development', '', 'SRA_SYSTEM_ADMIN_USERNAME', 'sraadmin', 'seed'),
    ('Development', '', 'SYSTEM_ADMIN_USERNAME', 'systemadmin', 'seed'),
    ('Development', '', 'WEBSITE_USERNAME', 'qbilling', 'seed'),
    ('Development', '', 'CONFIG_SECURITY_SALT', 'dev-config-salt', 'seed'),
    ('Development', '', 'GLOBAL_PASSPHRASE', 'dev-passphrase', 'seed'),
    ('Development', '', 'HASH_KEY', 'dev-hash-key', 'seed'),
    ('Development', '', 'MachineAgentKeySalt', 'dev-password-verification-9a41', 'seed'),
    ('Development', '', 'DATA_ERASER_DAYS_MACHINE_AGENT_INACTIVE', '30', 'seed'),
    ('Development', '', 'DATA_ERASER_DAYS_MACHINE_AGENT_INACTIVE_POST_DELETE', '7', 'seed'),
    ('Development', '', 'DAYS_INACTIVE_AGENT_SETTINGS_DELETE', '0', 'seed'),
    ('Development', '', 'NUM_DAYS_MARKED_FOR_DELETE', '0', 'seed'),
    ('Development', '', 'Dorrevio_DashboardService_Test_APIKey', 'dev-dashboard-key', 'seed'),
    ('Development', '', 'MAILGUN_ID', 'api', 'seed'),
    ('Development', '', 'MAILGUN_URL', 'http://127.0.0.1:8091/mailgun', 'seed'),
    ('Development', '', 'MOSSO_URI', 'http://127.0.0.1:8091/servers', 'seed'),
    ('Development', '', 'OS_NAME', 'Linux', 'seed'),
    -- This service's API in the other data centres: stubs/SiblingApi.
    ('Development', '', 'Dorrevio_API', 'http://127.0.0.1:8092', 'seed'), ('Development', '', 'Dorrevio_API_Version', 'v1', 'seed'),
    ('Development', '', 'Dorrevio_UK_API', 'http://127.0.0.1:8092', 'seed'), ('Development', '', 'Dorrevio_UK_API_Version', 'v1', 'seed'),
    ('Development', '', 'Dorrevio_SYD_API', 'http://127.0.0.1:8092', 'seed'), ('Development', '', 'Dorrevio_SYD_API_Version', 'v1', 'seed'),
    ('Development', '', 'Dorrevio_IAD_API', 'http://127.0.0.1:8092', 'seed'), ('Development', '', 'Dorrevio_IAD_API_Version', 'v1', 'seed'),
    ('Development', '', 'Dorrevio_HKG_API', 'http://127.0.0.1:8092', 'seed'), ('Development', '', 'Dorrevio_HKG_API_Version', 'v1', 'seed'),
    ('Development', '', 'TestMode', 'true', 'seed'),
    ('Development', '', 'EnableRbac', 'false', 'seed'),
    ('Development', '', 'Async_Logging', 'false', 'seed');
