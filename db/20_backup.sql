-- Backup database: backup configurations, schedules, files, backups and their reports, restores
-- and their reports, activity feeds. Agents and cleanups live in Core and are read from there.
-- Safe to load twice.
CREATE DATABASE IF NOT EXISTS Backup;
USE Backup;

CREATE TABLE IF NOT EXISTS BackupConfiguration (
    backup_configuration_id   INT          NOT NULL PRIMARY KEY AUTO_INCREMENT,
    backup_configuration_name VARCHAR(255) NOT NULL,
    machine_agent_id          INT          NOT NULL,
    project_id                INT          NOT NULL,
    domain_username_id        INT          NOT NULL,
    prescript_filename        VARCHAR(255) NULL,
    postscript_filename       VARCHAR(255) NULL,
    num_version_reten_days    INT          NOT NULL DEFAULT 30,
    is_active                 TINYINT(1)   NOT NULL DEFAULT 1,
    is_deleted                TINYINT(1)   NOT NULL DEFAULT 0,
    email_address             VARCHAR(255) NULL,
    CompletedNotification     TINYINT(1)   NOT NULL DEFAULT 0,
    FailedNotification        TINYINT(1)   NOT NULL DEFAULT 0,
    LUB                       VARCHAR(255) NULL,
    LUD                       DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3)
);

CREATE TABLE IF NOT EXISTS BackupSchedule (
    schedule_id             INT          NOT NULL PRIMARY KEY AUTO_INCREMENT,
    backup_configuration_id INT          NOT NULL,
    freq_id                 INT          NOT NULL,
    initial_scheduled_time  DATETIME(3)  NOT NULL,
    missed_backup_action_id INT          NULL,
    time_of_day             VARCHAR(8)   NULL,
    day_of_week             INT          NULL,
    hour_interval           INT          NULL,
    last_queued_time        DATETIME(3)  NULL,
    timezone_id             VARCHAR(100) NOT NULL DEFAULT 'UTC',
    LUB                     VARCHAR(255) NULL,
    LUD                     DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3)
);

CREATE TABLE IF NOT EXISTS BackupConfigurationFile (
    backup_configuration_file_id INT           NOT NULL PRIMARY KEY AUTO_INCREMENT,
    backup_configuration_id      INT           NOT NULL,
    path                         VARCHAR(2000) NOT NULL,
    file_item_type               VARCHAR(20)   NOT NULL,
    filter_id                    INT           NOT NULL DEFAULT 0
);

-- backup_state_id holds Backup.BackupState values.
CREATE TABLE IF NOT EXISTS Backup (
    backup_id               INT          NOT NULL PRIMARY KEY AUTO_INCREMENT,
    backup_configuration_id INT          NOT NULL,
    snapshot_id             INT          NULL,
    backup_state_id         INT          NOT NULL,
    is_active               TINYINT(1)   NOT NULL DEFAULT 1,
    is_deleted              TINYINT(1)   NOT NULL DEFAULT 0,
    state_change_time       DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3),
    LUB                     VARCHAR(255) NULL,
    LUD                     DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_cfg (backup_configuration_id)
);

CREATE TABLE IF NOT EXISTS BackupReport (
    backup_report_id        INT          NOT NULL PRIMARY KEY AUTO_INCREMENT,
    backup_id               INT          NOT NULL,
    backup_configuration_id INT          NOT NULL,
    snapshot_id             INT          NOT NULL DEFAULT 0,
    current_state           INT          NOT NULL,
    started_time            DATETIME(3)  NULL,
    ended_time              DATETIME(3)  NULL,
    files_searched          BIGINT       NOT NULL DEFAULT 0,
    bytes_searched          BIGINT       NOT NULL DEFAULT 0,
    files_backedup          BIGINT       NOT NULL DEFAULT 0,
    bytes_backedup          BIGINT       NOT NULL DEFAULT 0,
    bytes_in_db             BIGINT       NOT NULL DEFAULT 0,
    avg_bandwidth_bps       BIGINT       NOT NULL DEFAULT 0,
    total_errors            BIGINT       NOT NULL DEFAULT 0,
    reason                  VARCHAR(100) NULL,
    diagnostics             TEXT         NULL,
    is_purged               TINYINT(1)   NOT NULL DEFAULT 0,
    LUB                     VARCHAR(255) NULL,
    LUD                     DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_backup (backup_id)
);

CREATE TABLE IF NOT EXISTS BackupReportErrorList (
    backup_report_error_list_id INT           NOT NULL PRIMARY KEY AUTO_INCREMENT,
    backup_report_id            INT           NOT NULL,
    list_index                  INT           NOT NULL,
    error_type                  INT           NOT NULL,
    exception_desc              TEXT          NULL,
    exception_details           TEXT          NULL,
    exception_code              INT           NOT NULL DEFAULT 0,
    path                        VARCHAR(4096) NULL,
    LUB                         VARCHAR(255)  NULL,
    LUD                         DATETIME(3)   NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_report (backup_report_id)
);

CREATE TABLE IF NOT EXISTS EmailAction (
    email_action_id INT          NOT NULL PRIMARY KEY,
    the_action      VARCHAR(100) NOT NULL
);

-- restore_state_id holds RestoreState values; machine_agent_id is the source agent (may be NULL).
CREATE TABLE IF NOT EXISTS Restore (
    restore_id                INT           NOT NULL PRIMARY KEY AUTO_INCREMENT,
    backup_id                 INT           NOT NULL,
    backup_configuration_id   INT           NOT NULL,
    machine_agent_id          INT           NULL,
    dest_machine_agent_id     INT           NOT NULL,
    restore_state_id          INT           NOT NULL,
    domain_username_id        INT           NOT NULL,
    destination_path          VARCHAR(2000) NULL,
    overwrite_files           TINYINT(1)    NOT NULL DEFAULT 0,
    encrypted_password        TEXT          NULL,
    source_datacenter         VARCHAR(10)   NULL,
    backup_configuration_name VARCHAR(255)  NULL,
    source_machine_name       VARCHAR(255)  NULL,
    LUB                       VARCHAR(255)  NULL,
    LUD                       DATETIME(3)   NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_dest (dest_machine_agent_id)
);

CREATE TABLE IF NOT EXISTS RestoreFile (
    restore_file_id INT           NOT NULL PRIMARY KEY AUTO_INCREMENT,
    restore_id      INT           NOT NULL,
    path            VARCHAR(2000) NOT NULL,
    filter_id       INT           NOT NULL,
    file_item_type  VARCHAR(20)   NOT NULL,
    LUB             VARCHAR(255)  NULL,
    LUD             DATETIME(3)   NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_restore (restore_id)
);

CREATE TABLE IF NOT EXISTS RestoreSummary (
    restore_summary_id   INT          NOT NULL PRIMARY KEY AUTO_INCREMENT,
    restore_id           INT          NOT NULL,
    current_state        INT          NOT NULL,
    started_time         DATETIME(3)  NULL,
    ended_time           DATETIME(3)  NULL,
    bytes_restored       BIGINT       NOT NULL DEFAULT 0,
    files_restored       BIGINT       NOT NULL DEFAULT 0,
    total_errors         BIGINT       NOT NULL DEFAULT 0,
    reason               VARCHAR(100) NULL,
    diagnostics          TEXT         NULL,
    source_agent_version VARCHAR(50)  NULL,
    dest_agent_version   VARCHAR(50)  NULL,
    LUB                  VARCHAR(255) NULL,
    LUD                  DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_restore (restore_id)
);

CREATE TABLE IF NOT EXISTS RestoreReportErrorList (
    restore_report_error_list_id INT           NOT NULL PRIMARY KEY AUTO_INCREMENT,
    restore_summary_id           INT           NOT NULL,
    list_index                   INT           NOT NULL,
    error_type                   INT           NOT NULL,
    exception_desc               TEXT          NULL,
    exception_details            TEXT          NULL,
    exception_code               INT           NOT NULL DEFAULT 0,
    path                         VARCHAR(4096) NULL,
    LUB                          VARCHAR(255)  NULL,
    LUD                          DATETIME(3)   NOT NULL DEFAULT UTC_TIMESTAMP(3),
    KEY ix_summary (restore_summary_id)
);

-- Seed: configurations 1 and 2 belong to alice's agents 1 and 2 (Core); agent 3 has none.
REPLACE INTO BackupConfiguration (backup_configuration_id, backup_configuration_name, machine_agent_id, project_id, domain_username_id, is_active,
    email_address, CompletedNotification, FailedNotification, LUB)
VALUES (1, 'Agent 1 backup', 1, 900001, 10001, 1, 'alice@example.test', 1, 1, 'seed'), (2, 'Agent 2 backup', 2, 900001, 10001, 1, NULL, 0, 0, 'seed');
REPLACE INTO BackupSchedule (schedule_id, backup_configuration_id, freq_id, initial_scheduled_time, missed_backup_action_id, time_of_day, timezone_id, LUB)
VALUES (1, 1, 3, '2026-01-01 02:00:00', 1, '02:00', 'UTC', 'seed'), (2, 2, 3, '2026-01-01 03:00:00', 1, '03:00', 'UTC', 'seed');
REPLACE INTO BackupConfigurationFile (backup_configuration_file_id, backup_configuration_id, path, file_item_type, filter_id)
VALUES (1, 1, '/var/www', 'Folder', 1), (2, 1, '/var/www/cache', 'Folder', 2);
REPLACE INTO EmailAction (email_action_id, the_action) VALUES (1, 'Completed'), (2, 'Failed');

-- Agent columns with the prefixes PopulateMachineAgent reads.
CREATE OR REPLACE VIEW v_source AS SELECT
    flavor_id AS source_flavor_id, machine_agent_id AS source_machine_agent_id, domain_username_id AS 
    source_domain_username_id, machine_name AS source_machine_name, agent_key AS source_agent_key, vault_guid AS 
    source_vault_guid, architecture AS source_architecture, OS AS source_OS, OS_version AS source_OS_version, 
    agent_version AS source_agent_version, is_deleted AS source_is_deleted, public_key_mod AS 
    source_public_key_mod, public_key_exp AS source_public_key_exp, is_encrypted AS source_is_encrypted, 
    is_disabled AS source_is_disabled, is_data_deleted AS source_is_data_deleted, use_servicenet AS 
    source_use_servicenet, failover_enabled AS source_failover_enabled, datacenter AS source_datacenter, 
    ipaddress AS source_ipaddress, container_name AS source_container_name, storage_provider AS 
    source_storage_provider, storage_location AS source_storage_location, storage_location_base_url AS 
    source_storage_location_base_url, hostserver_id AS source_hostserver_id, hostserver_host_guid AS 
    source_hostserver_host_guid, hostserver_type AS source_hostserver_type, hostserver_ipaddresses AS 
    source_hostserver_ipaddresses, LUB AS source_LUB, LUD AS source_LUD, project_id AS source_project_id
FROM Core.MachineAgent;
CREATE OR REPLACE VIEW v_dest AS SELECT
    flavor_id AS dest_flavor_id, machine_agent_id AS dest_machine_agent_id, domain_username_id AS 
    dest_domain_username_id, machine_name AS dest_machine_name, agent_key AS dest_agent_key, vault_guid AS 
    dest_vault_guid, architecture AS dest_architecture, OS AS dest_OS, OS_version AS dest_OS_version, 
    agent_version AS dest_agent_version, is_deleted AS dest_is_deleted, public_key_mod AS dest_public_key_mod, 
    public_key_exp AS dest_public_key_exp, is_encrypted AS dest_is_encrypted, is_disabled AS dest_is_disabled, 
    is_data_deleted AS dest_is_data_deleted, use_servicenet AS dest_use_servicenet, failover_enabled AS 
    dest_failover_enabled, datacenter AS dest_datacenter, ipaddress AS dest_ipaddress, container_name AS 
    dest_container_name, storage_provider AS dest_storage_provider, storage_location AS dest_storage_location, 
    storage_location_base_url AS dest_storage_location_base_url, hostserver_id AS dest_hostserver_id, 
    hostserver_host_guid AS dest_hostserver_host_guid, hostserver_type AS dest_hostserver_type, 
    hostserver_ipaddresses AS dest_hostserver_ipaddresses, LUB AS dest_LUB, LUD AS dest_LUD, project_id AS 
    dest_project_id
FROM Core.MachineAgent;

-- Configuration with its last run (latest report).
CREATE OR REPLACE VIEW vConfigLastRun AS
SELECT c.*, s.schedule_id, s.freq_id, s.initial_scheduled_time, s.missed_backup_action_id, s.time_of_day,
       s.day_of_week, s.hour_interval, s.last_queued_time, s.timezone_id,
       ELT(r.current_state, 'Queued','InProgress','Skipped','Missed','Stopped','Completed','Failed','Preparing',
           'StartRequested','StartScheduled','StopRequested','CompletedWithErrors') AS `Backup State`,
       r.ended_time AS last_run, r.backup_report_id AS last_run_backup_report_id, r.total_errors AS last_run_errors,
       v.*
FROM BackupConfiguration c
LEFT JOIN BackupSchedule s ON s.backup_configuration_id = c.backup_configuration_id
LEFT JOIN BackupReport r ON r.backup_report_id =
     (SELECT MAX(x.backup_report_id) FROM BackupReport x WHERE x.backup_configuration_id = c.backup_configuration_id)
LEFT JOIN v_source v ON v.source_machine_agent_id = c.machine_agent_id;

CREATE OR REPLACE VIEW vBackup AS
SELECT b.backup_id, b.snapshot_id, b.backup_configuration_id, c.backup_configuration_name, b.backup_state_id,
       b.is_active, b.is_deleted, b.state_change_time, b.LUB AS backup_lub, c.machine_agent_id, c.project_id, v.*
FROM Backup b JOIN BackupConfiguration c ON c.backup_configuration_id = b.backup_configuration_id
LEFT JOIN v_source v ON v.source_machine_agent_id = c.machine_agent_id;

CREATE OR REPLACE VIEW vBackupReport AS
SELECT r.backup_report_id AS id, r.backup_report_id, r.backup_id, r.backup_configuration_id, c.backup_configuration_name,
       r.is_purged, r.current_state, r.started_time, r.ended_time, r.files_searched, r.bytes_searched,
       r.files_backedup, r.bytes_backedup, r.bytes_in_db, r.total_errors, COALESCE(r.reason, '0') AS reason,
       r.diagnostics, r.snapshot_id, c.machine_agent_id, c.project_id, v.*
FROM BackupReport r JOIN BackupConfiguration c ON c.backup_configuration_id = r.backup_configuration_id
LEFT JOIN v_source v ON v.source_machine_agent_id = c.machine_agent_id;

CREATE OR REPLACE VIEW vRestore AS
SELECT r.restore_id, COALESCE(b.snapshot_id, 0) AS snapshot_id,
       COALESCE((SELECT MAX(x.ended_time) FROM BackupReport x WHERE x.backup_id = r.backup_id), b.state_change_time) AS snapshot_date,
       r.backup_id, r.backup_configuration_id, COALESCE(c.backup_configuration_name, r.backup_configuration_name) AS backup_configuration_name,
       r.machine_agent_id, COALESCE(r.source_datacenter, s.source_datacenter) AS source_datacenter,
       r.restore_state_id, r.domain_username_id, r.destination_path, r.overwrite_files, r.encrypted_password,
       r.LUB AS lub, r.LUD AS lud, COALESCE(c.project_id, d.dest_project_id) AS project_id,
       s.source_flavor_id, s.source_domain_username_id, COALESCE(s.source_machine_name, r.source_machine_name) AS source_machine_name,
       s.source_agent_key, s.source_vault_guid, s.source_architecture, s.source_OS, s.source_OS_version, s.source_agent_version,
       s.source_is_deleted, s.source_public_key_mod, s.source_public_key_exp, s.source_is_encrypted, s.source_is_disabled,
       s.source_is_data_deleted, s.source_use_servicenet, s.source_failover_enabled, s.source_ipaddress,
       s.source_container_name, s.source_storage_provider, s.source_storage_location, s.source_storage_location_base_url,
       s.source_hostserver_id, s.source_hostserver_host_guid, s.source_hostserver_type, s.source_hostserver_ipaddresses,
       s.source_LUB, s.source_LUD, s.source_project_id, r.machine_agent_id AS source_machine_agent_id, d.*
FROM Restore r
LEFT JOIN Backup b ON b.backup_id = r.backup_id
LEFT JOIN BackupConfiguration c ON c.backup_configuration_id = r.backup_configuration_id
LEFT JOIN v_source s ON s.source_machine_agent_id = r.machine_agent_id
LEFT JOIN v_dest d ON d.dest_machine_agent_id = r.dest_machine_agent_id;

CREATE OR REPLACE VIEW vRestoreReport AS
SELECT m.restore_summary_id AS id, m.restore_summary_id, m.current_state, m.started_time, m.ended_time,
       m.bytes_restored, m.files_restored, m.total_errors, COALESCE(m.reason, 'None') AS reason, m.diagnostics,
       r.snapshot_date AS restore_point, r.*
FROM RestoreSummary m JOIN vRestore r ON r.restore_id = m.restore_id;

-- One row per backup, restore and cleanup, newest first in the feeds.
CREATE OR REPLACE VIEW vActivityBase AS
SELECT b.backup_id AS id, 'Backup' AS type, b.backup_id, b.backup_configuration_id AS activityParentId,
       c.backup_configuration_name AS activityName, c.is_deleted AS isActivityParentDeleted,
       ELT(b.backup_state_id, 'Queued','InProgress','Skipped','Missed','Stopped','Completed','Failed','Preparing',
           'StartRequested','StartScheduled','StopRequested','CompletedWithErrors') AS current_state,
       b.state_change_time AS TimeOfActivity, c.machine_agent_id AS src_id, CAST(NULL AS SIGNED) AS dst_id,
       c.project_id, c.backup_configuration_id AS cfg_id
FROM Backup b JOIN BackupConfiguration c ON c.backup_configuration_id = b.backup_configuration_id
WHERE b.is_deleted = 0
UNION ALL
SELECT r.restore_id, 'Restore', r.backup_id, r.backup_configuration_id,
       COALESCE(c.backup_configuration_name, r.backup_configuration_name), COALESCE(c.is_deleted, 0),
       ELT(r.restore_state_id + 1, 'Creating','Queued','InProgress','Completed','Stopped','Failed','StartRequested',
           'StopRequested','CompletedWithErrors','Preparing'),
       r.LUD, r.machine_agent_id, r.dest_machine_agent_id, COALESCE(c.project_id, a.project_id), r.backup_configuration_id
FROM Restore r LEFT JOIN BackupConfiguration c ON c.backup_configuration_id = r.backup_configuration_id
LEFT JOIN Core.MachineAgent a ON a.machine_agent_id = r.dest_machine_agent_id
UNION ALL
SELECT k.cleanup_id, 'Cleanup', NULL, k.machine_agent_id, a.machine_name, a.is_deleted,
       ELT(k.current_state, 'StartRequested','Queued','InProgress','Completed','Failed','Stopped','CompletedWithErrors'),
       k.LUD, k.machine_agent_id, NULL, a.project_id, NULL
FROM Core.CleanupReport k JOIN Core.MachineAgent a ON a.machine_agent_id = k.machine_agent_id;

CREATE OR REPLACE VIEW vActivity AS
SELECT x.*, s.*, d.* FROM vActivityBase x
LEFT JOIN v_source s ON s.source_machine_agent_id = x.src_id
LEFT JOIN v_dest d ON d.dest_machine_agent_id = x.dst_id;

DELIMITER //
-- Backup configurations ------------------------------------------------------
DROP PROCEDURE IF EXISTS spGetAllScheduledBackups //
CREATE PROCEDURE spGetAllScheduledBackups()
BEGIN
    SELECT s.*, c.project_id FROM BackupSchedule s JOIN BackupConfiguration c USING (backup_configuration_id)
    WHERE c.is_active = 1 AND c.is_deleted = 0;
END //
DROP PROCEDURE IF EXISTS spGetBackupConfigurationDetails //
CREATE PROCEDURE spGetBackupConfigurationDetails(IN p_id INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM BackupConfiguration WHERE backup_configuration_id = p_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Backup configuration not found';
    END IF;
    SELECT * FROM vConfigLastRun WHERE backup_configuration_id = p_id;
    SELECT * FROM BackupConfigurationFile WHERE backup_configuration_id = p_id AND filter_id = 1 ORDER BY backup_configuration_file_id;
    SELECT * FROM BackupConfigurationFile WHERE backup_configuration_id = p_id AND filter_id = 2 ORDER BY backup_configuration_file_id;
END //
DROP PROCEDURE IF EXISTS spGetBackupConfigurationsForProject //
CREATE PROCEDURE spGetBackupConfigurationsForProject(IN p_project VARCHAR(50), IN p_agent INT)
BEGIN
    DROP TEMPORARY TABLE IF EXISTS tmpCfg;
    CREATE TEMPORARY TABLE tmpCfg AS SELECT backup_configuration_id FROM BackupConfiguration
    WHERE CAST(project_id AS CHAR) = p_project AND (p_agent IS NULL OR p_agent = 0 OR machine_agent_id = p_agent) AND is_deleted = 0;
    SELECT * FROM vConfigLastRun WHERE backup_configuration_id IN (SELECT backup_configuration_id FROM tmpCfg)
    ORDER BY backup_configuration_id;
    SELECT * FROM BackupConfigurationFile WHERE filter_id = 1 AND backup_configuration_id IN (SELECT backup_configuration_id FROM tmpCfg);
    SELECT * FROM BackupConfigurationFile WHERE filter_id = 2 AND backup_configuration_id IN (SELECT backup_configuration_id FROM tmpCfg);
    DROP TEMPORARY TABLE tmpCfg;
END //
DROP PROCEDURE IF EXISTS spGetBackupSchedule //
CREATE PROCEDURE spGetBackupSchedule(IN p_id INT)
BEGIN
    SELECT s.*, c.project_id FROM BackupSchedule s JOIN BackupConfiguration c USING (backup_configuration_id)
    WHERE s.backup_configuration_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetBackupConfigurationEmailPreferences //
CREATE PROCEDURE spGetBackupConfigurationEmailPreferences(IN p_id INT)
BEGIN
    SELECT backup_configuration_id, CompletedNotification, FailedNotification, email_address
    FROM BackupConfiguration WHERE backup_configuration_id = p_id;
END //
DROP PROCEDURE IF EXISTS spUpdateBackupConfigurationActiveStatus //
CREATE PROCEDURE spUpdateBackupConfigurationActiveStatus(IN p_id INT, IN p_active TINYINT(1), IN p_lub VARCHAR(255))
BEGIN
    UPDATE BackupConfiguration SET is_active = p_active, LUB = p_lub, LUD = UTC_TIMESTAMP(3) WHERE backup_configuration_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetBackupConfigurationsForMachineAgent //
CREATE PROCEDURE spGetBackupConfigurationsForMachineAgent(IN p_agent INT)
BEGIN
    SELECT c.backup_configuration_id, c.backup_configuration_name,
           (SELECT MAX(r.ended_time) FROM BackupReport r WHERE r.backup_configuration_id = c.backup_configuration_id) AS last_backup
    FROM BackupConfiguration c WHERE c.machine_agent_id = p_agent AND c.is_deleted = 0 ORDER BY c.backup_configuration_id;
END //
DROP PROCEDURE IF EXISTS spInsertBackupConfiguration2 //
CREATE PROCEDURE spInsertBackupConfiguration2(IN p_user INT, IN p_agent INT, IN p_name VARCHAR(255), IN p_reten INT,
    IN p_pre VARCHAR(255), IN p_post VARCHAR(255), IN p_active TINYINT(1), IN p_lub VARCHAR(255))
BEGIN
    DECLARE v_project INT;
    SELECT project_id INTO v_project FROM Core.MachineAgent WHERE machine_agent_id = p_agent;
    IF v_project IS NULL THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spInsertBackupConfiguration2: unknown machine_agent_id';
    END IF;
    INSERT INTO BackupConfiguration (backup_configuration_name, machine_agent_id, project_id, domain_username_id,
        prescript_filename, postscript_filename, num_version_reten_days, is_active, LUB, LUD)
    VALUES (p_name, p_agent, v_project, p_user, p_pre, p_post, COALESCE(p_reten, 30), COALESCE(p_active, 1), p_lub, UTC_TIMESTAMP(3));
    SELECT LAST_INSERT_ID() AS backup_configuration_id;
END //
DROP PROCEDURE IF EXISTS spUpdateBackupConfiguration2 //
CREATE PROCEDURE spUpdateBackupConfiguration2(IN p_id INT, IN p_name VARCHAR(255), IN p_reten INT,
    IN p_pre VARCHAR(255), IN p_post VARCHAR(255), IN p_active TINYINT(1), IN p_lub VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM BackupConfiguration WHERE backup_configuration_id = p_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spUpdateBackupConfiguration2: unknown backup_configuration_id';
    END IF;
    UPDATE BackupConfiguration SET backup_configuration_name = p_name, num_version_reten_days = COALESCE(p_reten, num_version_reten_days),
        prescript_filename = p_pre, postscript_filename = p_post, is_active = COALESCE(p_active, is_active), LUB = p_lub, LUD = UTC_TIMESTAMP(3)
    WHERE backup_configuration_id = p_id;
END //
DROP PROCEDURE IF EXISTS spDeleteBackupConfiguration //
CREATE PROCEDURE spDeleteBackupConfiguration(IN p_id INT, IN p_lub VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM BackupConfiguration WHERE backup_configuration_id = p_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spDeleteBackupConfiguration: unknown backup_configuration_id';
    END IF;
    UPDATE BackupConfiguration SET is_deleted = 1, is_active = 0, LUB = p_lub, LUD = UTC_TIMESTAMP(3) WHERE backup_configuration_id = p_id;
END //
DROP PROCEDURE IF EXISTS spDeleteBackupConfigurationFiles //
CREATE PROCEDURE spDeleteBackupConfigurationFiles(IN p_id INT, IN p_lub VARCHAR(255))
BEGIN
    DELETE FROM BackupConfigurationFile WHERE backup_configuration_id = p_id;
END //
DROP PROCEDURE IF EXISTS spInsertBackupConfigurationFile //
CREATE PROCEDURE spInsertBackupConfigurationFile(IN p_id INT, IN p_filter INT, IN p_path VARCHAR(2000), IN p_type VARCHAR(20), IN p_lub VARCHAR(255))
BEGIN
    INSERT INTO BackupConfigurationFile (backup_configuration_id, path, file_item_type, filter_id) VALUES (p_id, p_path, p_type, p_filter);
    SELECT LAST_INSERT_ID() AS backup_configuration_file_id;
END //
DROP PROCEDURE IF EXISTS spGetBackupConfigurationsIdsForConfigFile //
CREATE PROCEDURE spGetBackupConfigurationsIdsForConfigFile(IN p_agent_key VARCHAR(512))
BEGIN
    SELECT c.backup_configuration_id FROM BackupConfiguration c JOIN Core.MachineAgent a ON a.machine_agent_id = c.machine_agent_id
    WHERE a.agent_key = p_agent_key AND c.is_deleted = 0 ORDER BY c.backup_configuration_id;
END //
DROP PROCEDURE IF EXISTS spGetAgentKeyForBackupConfiguration //
CREATE PROCEDURE spGetAgentKeyForBackupConfiguration(IN p_id INT)
BEGIN
    SELECT a.agent_key FROM BackupConfiguration c JOIN Core.MachineAgent a ON a.machine_agent_id = c.machine_agent_id
    WHERE c.backup_configuration_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetMachineAgentIdForBackupConfiguration //
CREATE PROCEDURE spGetMachineAgentIdForBackupConfiguration(IN p_id INT)
BEGIN
    SELECT machine_agent_id FROM BackupConfiguration WHERE backup_configuration_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetAgentsWithoutBackupConfiguration //
CREATE PROCEDURE spGetAgentsWithoutBackupConfiguration(IN p_project VARCHAR(50))
BEGIN
    SELECT a.machine_agent_id FROM Core.MachineAgent a
    WHERE CAST(a.project_id AS CHAR) = p_project AND a.is_deleted = 0
      AND NOT EXISTS (SELECT 1 FROM BackupConfiguration c WHERE c.machine_agent_id = a.machine_agent_id AND c.is_deleted = 0)
    ORDER BY a.machine_agent_id;
END //
-- Schedules and notification options ------------------------------------------
DROP PROCEDURE IF EXISTS spInsertSchedule //
CREATE PROCEDURE spInsertSchedule(IN p_cfg INT, IN p_missed INT, IN p_freq INT, IN p_tod VARCHAR(8), IN p_dow INT,
    IN p_hours INT, IN p_initial DATETIME(3), IN p_tz VARCHAR(100), IN p_lub VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM BackupConfiguration WHERE backup_configuration_id = p_cfg) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spInsertSchedule: unknown backup_configuration_id';
    END IF;
    INSERT INTO BackupSchedule (backup_configuration_id, freq_id, initial_scheduled_time, missed_backup_action_id, time_of_day,
        day_of_week, hour_interval, timezone_id, LUB, LUD)
    VALUES (p_cfg, p_freq, COALESCE(p_initial, UTC_TIMESTAMP(3)), p_missed, p_tod, p_dow, p_hours, COALESCE(p_tz, 'UTC'), p_lub, UTC_TIMESTAMP(3));
    SELECT LAST_INSERT_ID() AS schedule_id;
END //
DROP PROCEDURE IF EXISTS spUpdateSchedule //
CREATE PROCEDURE spUpdateSchedule(IN p_id INT, IN p_cfg INT, IN p_missed INT, IN p_freq INT, IN p_tod VARCHAR(8), IN p_dow INT,
    IN p_hours INT, IN p_initial DATETIME(3), IN p_tz VARCHAR(100), IN p_lub VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM BackupSchedule WHERE schedule_id = p_id AND backup_configuration_id = p_cfg) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spUpdateSchedule: unknown schedule_id';
    END IF;
    UPDATE BackupSchedule SET missed_backup_action_id = p_missed, freq_id = p_freq, time_of_day = p_tod, day_of_week = p_dow,
        hour_interval = p_hours, initial_scheduled_time = COALESCE(p_initial, initial_scheduled_time),
        timezone_id = COALESCE(p_tz, timezone_id), LUB = p_lub, LUD = UTC_TIMESTAMP(3)
    WHERE schedule_id = p_id;
END //
DROP PROCEDURE IF EXISTS spUpdateInitialSchedTimeForASchedule //
CREATE PROCEDURE spUpdateInitialSchedTimeForASchedule(IN p_id INT, IN p_cfg INT, IN p_time DATETIME(3), IN p_lub VARCHAR(255))
BEGIN
    UPDATE BackupSchedule SET initial_scheduled_time = p_time, LUB = p_lub, LUD = UTC_TIMESTAMP(3)
    WHERE schedule_id = p_id AND backup_configuration_id = p_cfg;
END //
DROP PROCEDURE IF EXISTS spGetAllEmailActions //
CREATE PROCEDURE spGetAllEmailActions()
BEGIN
    SELECT email_action_id, the_action FROM EmailAction ORDER BY email_action_id;
END //
DROP PROCEDURE IF EXISTS spUpdateBackupConfigurationNotificationOptions //
CREATE PROCEDURE spUpdateBackupConfigurationNotificationOptions(IN p_id INT, IN p_completed TINYINT(1), IN p_failed TINYINT(1),
    IN p_email VARCHAR(255), IN p_lub VARCHAR(255))
BEGIN
    UPDATE BackupConfiguration SET CompletedNotification = COALESCE(p_completed, 0), FailedNotification = COALESCE(p_failed, 0),
        email_address = p_email, LUB = p_lub, LUD = UTC_TIMESTAMP(3)
    WHERE backup_configuration_id = p_id;
END //
-- Backups and backup reports ---------------------------------------------------
DROP PROCEDURE IF EXISTS spInsertBackup //
CREATE PROCEDURE spInsertBackup(IN p_cfg INT, IN p_state INT, IN p_lub VARCHAR(255))
BEGIN
    DECLARE v_id INT;
    IF NOT EXISTS (SELECT 1 FROM BackupConfiguration WHERE backup_configuration_id = p_cfg) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spInsertBackup: unknown backup_configuration_id';
    END IF;
    INSERT INTO Backup (backup_configuration_id, backup_state_id, state_change_time, LUB, LUD)
    VALUES (p_cfg, p_state, UTC_TIMESTAMP(3), p_lub, UTC_TIMESTAMP(3));
    SET v_id = LAST_INSERT_ID();
    UPDATE BackupSchedule SET last_queued_time = UTC_TIMESTAMP(3) WHERE backup_configuration_id = p_cfg;
    SELECT v_id AS backup_id;
END //
DROP PROCEDURE IF EXISTS spUpdateBackup //
CREATE PROCEDURE spUpdateBackup(IN p_id INT, IN p_state INT, IN p_lub VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Backup WHERE backup_id = p_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spUpdateBackup: unknown backup_id';
    END IF;
    UPDATE Backup SET backup_state_id = p_state, state_change_time = UTC_TIMESTAMP(3), LUB = p_lub, LUD = UTC_TIMESTAMP(3)
    WHERE backup_id = p_id;
END //
DROP PROCEDURE IF EXISTS spDeleteBackup //
CREATE PROCEDURE spDeleteBackup(IN p_cfg INT, IN p_lub VARCHAR(255))
BEGIN
    UPDATE Backup SET is_deleted = 1, is_active = 0, LUB = p_lub, LUD = UTC_TIMESTAMP(3) WHERE backup_configuration_id = p_cfg;
    UPDATE BackupConfiguration SET is_active = 0, LUB = p_lub, LUD = UTC_TIMESTAMP(3) WHERE backup_configuration_id = p_cfg;
END //
DROP PROCEDURE IF EXISTS spGetBackupConfigurationIdForBackup //
CREATE PROCEDURE spGetBackupConfigurationIdForBackup(IN p_id INT)
BEGIN
    SELECT backup_configuration_id FROM Backup WHERE backup_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetBackupJob //
CREATE PROCEDURE spGetBackupJob(IN p_id INT)
BEGIN
    SELECT * FROM vBackup WHERE backup_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetBackupReportState //
CREATE PROCEDURE spGetBackupReportState(IN p_id INT)
BEGIN
    SELECT backup_state_id FROM Backup WHERE backup_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetBackupsQueued //
CREATE PROCEDURE spGetBackupsQueued(IN p_agent INT)
BEGIN
    -- Queued, StartRequested, StartScheduled.
    SELECT * FROM vBackup WHERE machine_agent_id = p_agent AND is_deleted = 0 AND backup_state_id IN (1, 9, 10) ORDER BY backup_id;
END //
DROP PROCEDURE IF EXISTS spGetBackupsQueuedForBackupConfiguration //
CREATE PROCEDURE spGetBackupsQueuedForBackupConfiguration(IN p_cfg INT)
BEGIN
    SELECT * FROM vBackup WHERE backup_configuration_id = p_cfg AND is_deleted = 0 AND backup_state_id IN (1, 9, 10) ORDER BY backup_id;
END //
DROP PROCEDURE IF EXISTS spGetBackupsRunning //
CREATE PROCEDURE spGetBackupsRunning(IN p_agent INT)
BEGIN
    -- InProgress, Preparing, StopRequested.
    SELECT * FROM vBackup WHERE machine_agent_id = p_agent AND is_deleted = 0 AND backup_state_id IN (2, 8, 11) ORDER BY backup_id;
END //
DROP PROCEDURE IF EXISTS spInsertBackupReport //
CREATE PROCEDURE spInsertBackupReport(IN p_cfg INT, IN p_backup INT, IN p_snapshot INT, IN p_state INT,
    IN p_started DATETIME(3), IN p_ended DATETIME(3), IN p_files_searched BIGINT, IN p_bytes_searched BIGINT,
    IN p_files_backedup BIGINT, IN p_bytes_backedup BIGINT, IN p_bytes_in_db BIGINT, IN p_bandwidth BIGINT,
    IN p_errors BIGINT, IN p_reason VARCHAR(100), IN p_diagnostics TEXT, IN p_lub VARCHAR(255))
BEGIN
    DECLARE v_id INT;
    IF NOT EXISTS (SELECT 1 FROM Backup WHERE backup_id = p_backup AND backup_configuration_id = p_cfg) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spInsertBackupReport: unknown backup_id';
    END IF;
    INSERT INTO BackupReport (backup_id, backup_configuration_id, snapshot_id, current_state, started_time, ended_time,
        files_searched, bytes_searched, files_backedup, bytes_backedup, bytes_in_db, avg_bandwidth_bps, total_errors,
        reason, diagnostics, LUB, LUD)
    VALUES (p_backup, p_cfg, COALESCE(p_snapshot, 0), p_state, p_started, p_ended, COALESCE(p_files_searched, 0),
        COALESCE(p_bytes_searched, 0), COALESCE(p_files_backedup, 0), COALESCE(p_bytes_backedup, 0), COALESCE(p_bytes_in_db, 0),
        COALESCE(p_bandwidth, 0), COALESCE(p_errors, 0), p_reason, p_diagnostics, p_lub, UTC_TIMESTAMP(3));
    SET v_id = LAST_INSERT_ID();
    UPDATE Backup SET backup_state_id = p_state, snapshot_id = p_snapshot, state_change_time = UTC_TIMESTAMP(3),
        LUB = p_lub, LUD = UTC_TIMESTAMP(3) WHERE backup_id = p_backup;
    SELECT v_id AS backup_report_id;
END //
DROP PROCEDURE IF EXISTS spInsertBackupReportErrorList //
CREATE PROCEDURE spInsertBackupReportErrorList(IN p_report INT, IN p_index INT, IN p_type INT, IN p_desc TEXT,
    IN p_details TEXT, IN p_code INT, IN p_path VARCHAR(4096), IN p_lub VARCHAR(255))
BEGIN
    INSERT INTO BackupReportErrorList (backup_report_id, list_index, error_type, exception_desc, exception_details,
        exception_code, path, LUB, LUD)
    VALUES (p_report, p_index, p_type, p_desc, p_details, COALESCE(p_code, 0), p_path, p_lub, UTC_TIMESTAMP(3));
END //
DROP PROCEDURE IF EXISTS spGetBackupReportErrorList //
CREATE PROCEDURE spGetBackupReportErrorList(IN p_report INT)
BEGIN
    SELECT e.*, '' AS error_dec FROM BackupReportErrorList e WHERE e.backup_report_id = p_report ORDER BY e.list_index;
END //
DROP PROCEDURE IF EXISTS spGetReportForBackup //
CREATE PROCEDURE spGetReportForBackup(IN p_backup INT)
BEGIN
    SELECT * FROM vBackupReport WHERE backup_id = p_backup ORDER BY id;
END //
DROP PROCEDURE IF EXISTS spGetReportForProjectBackupHistory //
CREATE PROCEDURE spGetReportForProjectBackupHistory(IN p_project VARCHAR(50), IN p_start DATETIME(3), IN p_end DATETIME(3))
BEGIN
    SELECT * FROM vBackupReport WHERE CAST(project_id AS CHAR) = p_project AND ended_time BETWEEN p_start AND p_end ORDER BY ended_time DESC;
END //
DROP PROCEDURE IF EXISTS spGetBackupsCompleted //
CREATE PROCEDURE spGetBackupsCompleted(IN p_cfg INT)
BEGIN
    -- Completed and CompletedWithErrors.
    SELECT * FROM vBackupReport WHERE backup_configuration_id = p_cfg AND current_state IN (6, 12) ORDER BY ended_time DESC;
END //
DROP PROCEDURE IF EXISTS spGetRestorableBackupsForProject //
CREATE PROCEDURE spGetRestorableBackupsForProject(IN p_project VARCHAR(50))
BEGIN
    SELECT c.backup_configuration_id, c.backup_configuration_name, MAX(r.ended_time) AS last_successful_backup_date, v.*
    FROM BackupConfiguration c JOIN BackupReport r ON r.backup_configuration_id = c.backup_configuration_id
         AND r.current_state IN (6, 12) AND r.is_purged = 0
    LEFT JOIN v_source v ON v.source_machine_agent_id = c.machine_agent_id
    WHERE CAST(c.project_id AS CHAR) = p_project AND c.is_deleted = 0
    GROUP BY c.backup_configuration_id ORDER BY c.backup_configuration_id;
END //
DROP PROCEDURE IF EXISTS spGetMachineAgentSnapshots //
CREATE PROCEDURE spGetMachineAgentSnapshots(IN p_agent INT)
BEGIN
    SELECT DISTINCT r.snapshot_id FROM BackupReport r JOIN BackupConfiguration c ON c.backup_configuration_id = r.backup_configuration_id
    WHERE c.machine_agent_id = p_agent AND r.is_purged = 0 AND r.snapshot_id > 0 AND r.current_state IN (6, 12) ORDER BY r.snapshot_id;
END //
DROP PROCEDURE IF EXISTS spUpdateBackupReportIsPurgedSnapshots //
CREATE PROCEDURE spUpdateBackupReportIsPurgedSnapshots(IN p_agent INT, IN p_ids TEXT, IN p_purged TINYINT(1))
BEGIN
    -- p_ids: snapshot ids as a comma-separated list.
    UPDATE BackupReport r JOIN BackupConfiguration c ON c.backup_configuration_id = r.backup_configuration_id
    SET r.is_purged = COALESCE(p_purged, 1), r.LUD = UTC_TIMESTAMP(3)
    WHERE c.machine_agent_id = p_agent AND FIND_IN_SET(CAST(r.snapshot_id AS CHAR), REPLACE(COALESCE(p_ids, ''), ' ', '')) > 0;
END //
-- Cleanup reports (tables in Core) ---------------------------------------------
DROP PROCEDURE IF EXISTS spGetReportForCleanup //
CREATE PROCEDURE spGetReportForCleanup(IN p_id INT)
BEGIN
    SELECT * FROM Core.vCleanupReport WHERE cleanup_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetReportForProjectCleanupHistory //
CREATE PROCEDURE spGetReportForProjectCleanupHistory(IN p_project VARCHAR(50), IN p_start DATETIME(3), IN p_end DATETIME(3))
BEGIN
    SELECT * FROM Core.vCleanupReport WHERE CAST(source_project_id AS CHAR) = p_project
      AND COALESCE(ended_time, LUD) BETWEEN p_start AND p_end ORDER BY id DESC;
END //
-- Restores ----------------------------------------------------------------------
DROP PROCEDURE IF EXISTS spInsertRestore //
CREATE PROCEDURE spInsertRestore(IN p_backup INT, IN p_cfg INT, IN p_src INT, IN p_dst INT, IN p_state INT, IN p_user INT,
    IN p_path VARCHAR(2000), IN p_overwrite TINYINT(1), IN p_lub VARCHAR(255), IN p_dc VARCHAR(10), IN p_cfg_name VARCHAR(255),
    IN p_src_name VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Core.MachineAgent WHERE machine_agent_id = p_dst) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spInsertRestore: unknown destination machine_agent_id';
    END IF;
    INSERT INTO Restore (backup_id, backup_configuration_id, machine_agent_id, dest_machine_agent_id, restore_state_id,
        domain_username_id, destination_path, overwrite_files, source_datacenter, backup_configuration_name, source_machine_name, LUB, LUD)
    VALUES (p_backup, p_cfg, NULLIF(p_src, 0), p_dst, p_state, p_user, p_path, COALESCE(p_overwrite, 0), p_dc, p_cfg_name, p_src_name,
        p_lub, UTC_TIMESTAMP(3));
    SELECT LAST_INSERT_ID() AS restore_id;
END //
DROP PROCEDURE IF EXISTS spUpdateRestore //
CREATE PROCEDURE spUpdateRestore(IN p_id INT, IN p_backup INT, IN p_cfg INT, IN p_src INT, IN p_dst INT, IN p_state INT,
    IN p_user INT, IN p_path VARCHAR(2000), IN p_overwrite TINYINT(1), IN p_password TEXT, IN p_lub VARCHAR(255),
    IN p_src_dc VARCHAR(10), IN p_cfg_name VARCHAR(255), IN p_src_name VARCHAR(255))
BEGIN
    -- The last three are optional: an 11-value caller keeps the stored source datacenter and names.
    IF NOT EXISTS (SELECT 1 FROM Restore WHERE restore_id = p_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spUpdateRestore: unknown restore_id';
    END IF;
    UPDATE Restore SET backup_id = p_backup, backup_configuration_id = p_cfg, machine_agent_id = COALESCE(p_src, machine_agent_id),
        dest_machine_agent_id = p_dst, restore_state_id = p_state, domain_username_id = p_user, destination_path = p_path,
        overwrite_files = COALESCE(p_overwrite, 0), encrypted_password = p_password, LUB = p_lub, LUD = UTC_TIMESTAMP(3),
        source_datacenter = COALESCE(p_src_dc, source_datacenter), backup_configuration_name = COALESCE(p_cfg_name, backup_configuration_name),
        source_machine_name = COALESCE(p_src_name, source_machine_name)
    WHERE restore_id = p_id;
END //
DROP PROCEDURE IF EXISTS spUpdateRestoreState //
CREATE PROCEDURE spUpdateRestoreState(IN p_id INT, IN p_state INT, IN p_lub VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Restore WHERE restore_id = p_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spUpdateRestoreState: unknown restore_id';
    END IF;
    UPDATE Restore SET restore_state_id = p_state, LUB = p_lub, LUD = UTC_TIMESTAMP(3) WHERE restore_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetRestoreConfiguration //
CREATE PROCEDURE spGetRestoreConfiguration(IN p_id INT)
BEGIN
    SELECT * FROM vRestore WHERE restore_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetRestoreConfigurationRemoteAgent //
CREATE PROCEDURE spGetRestoreConfigurationRemoteAgent(IN p_id INT)
BEGIN
    CALL spGetRestoreConfiguration(p_id);
END //
DROP PROCEDURE IF EXISTS spGetRestoreSourceDatacenter //
CREATE PROCEDURE spGetRestoreSourceDatacenter(IN p_id INT)
BEGIN
    SELECT source_datacenter FROM vRestore WHERE restore_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetRestoreState //
CREATE PROCEDURE spGetRestoreState(IN p_id INT)
BEGIN
    SELECT restore_state_id FROM Restore WHERE restore_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetRestoresQueuedMinSource //
CREATE PROCEDURE spGetRestoresQueuedMinSource(IN p_agent INT)
BEGIN
    -- Queued, StartRequested.
    SELECT * FROM vRestore WHERE dest_machine_agent_id = p_agent AND restore_state_id IN (1, 6) ORDER BY restore_id;
END //
DROP PROCEDURE IF EXISTS spGetRestoresRunningMinSource //
CREATE PROCEDURE spGetRestoresRunningMinSource(IN p_agent INT)
BEGIN
    -- InProgress, StopRequested, Preparing.
    SELECT * FROM vRestore WHERE dest_machine_agent_id = p_agent AND restore_state_id IN (2, 7, 9) ORDER BY restore_id;
END //
DROP PROCEDURE IF EXISTS spInsertRestoreFile //
CREATE PROCEDURE spInsertRestoreFile(IN p_restore INT, IN p_path VARCHAR(2000), IN p_filter INT, IN p_type VARCHAR(20), IN p_lub VARCHAR(255))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Restore WHERE restore_id = p_restore) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spInsertRestoreFile: unknown restore_id';
    END IF;
    INSERT INTO RestoreFile (restore_id, path, filter_id, file_item_type, LUB, LUD) VALUES (p_restore, p_path, p_filter, p_type, p_lub, UTC_TIMESTAMP(3));
    SELECT LAST_INSERT_ID() AS restore_file_id;
END //
DROP PROCEDURE IF EXISTS spInsertRestoreFile2 //
CREATE PROCEDURE spInsertRestoreFile2(IN p_restore INT, IN p_path VARCHAR(2000), IN p_filter INT, IN p_type VARCHAR(20), IN p_lub VARCHAR(255))
BEGIN
    CALL spInsertRestoreFile(p_restore, p_path, p_filter, p_type, p_lub);
END //
DROP PROCEDURE IF EXISTS spDeleteRestoreFile //
CREATE PROCEDURE spDeleteRestoreFile(IN p_id INT, IN p_lub VARCHAR(255))
BEGIN
    DELETE FROM RestoreFile WHERE restore_file_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetRestoreForRestoreFile //
CREATE PROCEDURE spGetRestoreForRestoreFile(IN p_id INT)
BEGIN
    SELECT restore_id FROM RestoreFile WHERE restore_file_id = p_id;
END //
DROP PROCEDURE IF EXISTS spGetRestoreIdForRestoreFileId //
CREATE PROCEDURE spGetRestoreIdForRestoreFileId(IN p_id INT)
BEGIN
    CALL spGetRestoreForRestoreFile(p_id);
END //
DROP PROCEDURE IF EXISTS spGetRestoreFilesForRestore //
CREATE PROCEDURE spGetRestoreFilesForRestore(IN p_restore INT, IN p_filter INT)
BEGIN
    SELECT restore_file_id, restore_id, path, filter_id, file_item_type FROM RestoreFile
    WHERE restore_id = p_restore AND filter_id = p_filter ORDER BY restore_file_id;
END //
DROP PROCEDURE IF EXISTS spInsertRestoreReport //
CREATE PROCEDURE spInsertRestoreReport(IN p_restore INT, IN p_state INT, IN p_started DATETIME(3), IN p_ended DATETIME(3),
    IN p_bytes BIGINT, IN p_files BIGINT, IN p_errors BIGINT, IN p_reason VARCHAR(100), IN p_diagnostics TEXT,
    IN p_lub VARCHAR(255), IN p_src_version VARCHAR(50), IN p_dst_version VARCHAR(50))
BEGIN
    DECLARE v_id INT;
    IF NOT EXISTS (SELECT 1 FROM Restore WHERE restore_id = p_restore) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spInsertRestoreReport: unknown restore_id';
    END IF;
    INSERT INTO RestoreSummary (restore_id, current_state, started_time, ended_time, bytes_restored, files_restored, total_errors,
        reason, diagnostics, source_agent_version, dest_agent_version, LUB, LUD)
    VALUES (p_restore, p_state, p_started, p_ended, COALESCE(p_bytes, 0), COALESCE(p_files, 0), COALESCE(p_errors, 0),
        p_reason, p_diagnostics, p_src_version, p_dst_version, p_lub, UTC_TIMESTAMP(3));
    SET v_id = LAST_INSERT_ID();
    UPDATE Restore SET restore_state_id = p_state, LUB = p_lub, LUD = UTC_TIMESTAMP(3) WHERE restore_id = p_restore;
    SELECT v_id AS restore_summary_id;
END //
DROP PROCEDURE IF EXISTS spInsertRestoreReportErrorList //
CREATE PROCEDURE spInsertRestoreReportErrorList(IN p_summary INT, IN p_index INT, IN p_type INT, IN p_desc TEXT,
    IN p_details TEXT, IN p_code INT, IN p_path VARCHAR(4096), IN p_lub VARCHAR(255))
BEGIN
    INSERT INTO RestoreReportErrorList (restore_summary_id, list_index, error_type, exception_desc, exception_details,
        exception_code, path, LUB, LUD)
    VALUES (p_summary, p_index, p_type, p_desc, p_details, COALESCE(p_code, 0), p_path, p_lub, UTC_TIMESTAMP(3));
END //
DROP PROCEDURE IF EXISTS spGetRestoreReportErrorList //
CREATE PROCEDURE spGetRestoreReportErrorList(IN p_summary INT)
BEGIN
    SELECT e.*, '' AS error_dec FROM RestoreReportErrorList e WHERE e.restore_summary_id = p_summary ORDER BY e.list_index;
END //
DROP PROCEDURE IF EXISTS spGetReportForRestore //
CREATE PROCEDURE spGetReportForRestore(IN p_restore INT)
BEGIN
    SELECT * FROM vRestoreReport WHERE restore_id = p_restore ORDER BY id;
END //
DROP PROCEDURE IF EXISTS spGetReportForRestoreRemoteAgent //
CREATE PROCEDURE spGetReportForRestoreRemoteAgent(IN p_restore INT)
BEGIN
    CALL spGetReportForRestore(p_restore);
END //
DROP PROCEDURE IF EXISTS spGetReportForRestoreHistory //
CREATE PROCEDURE spGetReportForRestoreHistory(IN p_user INT, IN p_start DATETIME(3), IN p_end DATETIME(3))
BEGIN
    SELECT * FROM vRestoreReport WHERE domain_username_id = p_user AND ended_time BETWEEN p_start AND p_end ORDER BY ended_time DESC;
END //
DROP PROCEDURE IF EXISTS spGetReportForProjectRestoreHistoryRemoteSafe //
CREATE PROCEDURE spGetReportForProjectRestoreHistoryRemoteSafe(IN p_project VARCHAR(50), IN p_start DATETIME(3), IN p_end DATETIME(3))
BEGIN
    SELECT * FROM vRestoreReport WHERE CAST(project_id AS CHAR) = p_project AND ended_time BETWEEN p_start AND p_end ORDER BY ended_time DESC;
END //
-- Activity feeds -----------------------------------------------------------------
DROP PROCEDURE IF EXISTS spGetActivityFeedForProjectRemoteDcSafe //
CREATE PROCEDURE spGetActivityFeedForProjectRemoteDcSafe(IN p_project VARCHAR(50))
BEGIN
    SELECT * FROM vActivity WHERE CAST(project_id AS CHAR) = p_project ORDER BY TimeOfActivity DESC, id DESC;
END //
DROP PROCEDURE IF EXISTS spGetActivityFeedForSystemRemoteDcSafe //
CREATE PROCEDURE spGetActivityFeedForSystemRemoteDcSafe(IN p_agent INT)
BEGIN
    SELECT * FROM vActivity WHERE src_id = p_agent OR dst_id = p_agent ORDER BY TimeOfActivity DESC, id DESC;
END //
DROP PROCEDURE IF EXISTS spGetActivityFeedForBackupConfiguration //
CREATE PROCEDURE spGetActivityFeedForBackupConfiguration(IN p_cfg INT, IN p_dc VARCHAR(10))
BEGIN
    SELECT * FROM vActivity WHERE cfg_id = p_cfg AND type IN ('Backup', 'Restore') ORDER BY TimeOfActivity DESC, id DESC;
END //
DROP PROCEDURE IF EXISTS spGetActivityItemForBackup //
CREATE PROCEDURE spGetActivityItemForBackup(IN p_cfg INT, IN p_backup INT)
BEGIN
    SELECT * FROM vActivity WHERE type = 'Backup' AND id = p_backup AND cfg_id = p_cfg;
END //
DROP PROCEDURE IF EXISTS spGetActivityItemForRestore //
CREATE PROCEDURE spGetActivityItemForRestore(IN p_restore INT)
BEGIN
    SELECT * FROM vActivity WHERE type = 'Restore' AND id = p_restore;
END //
DROP PROCEDURE IF EXISTS spGetActivityItemForRestoreRemoteAgent //
CREATE PROCEDURE spGetActivityItemForRestoreRemoteAgent(IN p_restore INT)
BEGIN
    CALL spGetActivityItemForRestore(p_restore);
END //
DROP PROCEDURE IF EXISTS spGetActivityItemForCleanup //
CREATE PROCEDURE spGetActivityItemForCleanup(IN p_cleanup INT)
BEGIN
    SELECT * FROM vActivity WHERE type = 'Cleanup' AND id = p_cleanup;
END //
DELIMITER ;
