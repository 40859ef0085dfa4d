-- Backup database: backup configurations, schedules, files and e-mail preferences. Safe to load twice.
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

REPLACE INTO BackupConfiguration (backup_configuration_id, backup_configuration_name, machine_agent_id, project_id, domain_username_id, is_active, LUB)
VALUES (1, 'Agent 1 backup', 1, 900001, 10001, 1, 'seed'), (2, 'Agent 2 backup', 2, 900002, 10002, 1, 'seed');
REPLACE INTO BackupSchedule (schedule_id, backup_configuration_id, freq_id, initial_scheduled_time, missed_backup_action_id, time_of_day, timezone_id, LUB)
VALUES (1, 1, 1, '2026-01-01 02:00:00', 1, '02:00', 'UTC', 'seed'), (2, 2, 1, '2026-01-01 03:00:00', 1, '03:00', 'UTC', 'seed');

DROP PROCEDURE IF EXISTS spGetAllScheduledBackups;
DROP PROCEDURE IF EXISTS spGetBackupConfigurationDetails;
DROP PROCEDURE IF EXISTS spGetBackupConfigurationsForProject;
DROP PROCEDURE IF EXISTS spGetBackupSchedule;
DROP PROCEDURE IF EXISTS spGetBackupConfigurationEmailPreferences;
DROP PROCEDURE IF EXISTS spUpdateBackupConfigurationActiveStatus;
DELIMITER //
CREATE PROCEDURE spGetAllScheduledBackups()
BEGIN
    SELECT s.*, c.project_id FROM BackupSchedule s JOIN BackupConfiguration c USING (backup_configuration_id)
    WHERE c.is_active = 1 AND c.is_deleted = 0;
END //
CREATE PROCEDURE spGetBackupConfigurationDetails(IN p_id INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM BackupConfiguration WHERE backup_configuration_id = p_id) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Backup configuration not found';
    END IF;
    SELECT c.*, s.schedule_id, s.freq_id, s.initial_scheduled_time, s.missed_backup_action_id, s.time_of_day,
           s.day_of_week, s.hour_interval, s.last_queued_time, s.timezone_id,
           f.backup_configuration_file_id, f.path, f.file_item_type, f.filter_id,
           CAST(NULL AS CHAR) AS `Backup State`, CAST(NULL AS DATETIME(3)) AS last_run,
           CAST(NULL AS SIGNED) AS last_run_backup_report_id, CAST(NULL AS SIGNED) AS last_run_errors
    FROM BackupConfiguration c
    LEFT JOIN BackupSchedule s ON s.backup_configuration_id = c.backup_configuration_id
    LEFT JOIN BackupConfigurationFile f ON f.backup_configuration_id = c.backup_configuration_id
    WHERE c.backup_configuration_id = p_id;
END //
CREATE PROCEDURE spGetBackupConfigurationsForProject(IN p_project INT, IN p_agent INT)
BEGIN
    SELECT c.*, s.schedule_id, s.freq_id, s.initial_scheduled_time, s.missed_backup_action_id, s.time_of_day,
           s.day_of_week, s.hour_interval, s.last_queued_time, s.timezone_id,
           CAST(NULL AS CHAR) AS `Backup State`, CAST(NULL AS DATETIME(3)) AS last_run,
           CAST(NULL AS SIGNED) AS last_run_backup_report_id, CAST(NULL AS SIGNED) AS last_run_errors
    FROM BackupConfiguration c
    LEFT JOIN BackupSchedule s ON s.backup_configuration_id = c.backup_configuration_id
    WHERE c.project_id = p_project AND (p_agent IS NULL OR p_agent = 0 OR c.machine_agent_id = p_agent) AND c.is_deleted = 0;
END //
CREATE PROCEDURE spGetBackupSchedule(IN p_id INT)
BEGIN
    SELECT s.*, c.project_id FROM BackupSchedule s JOIN BackupConfiguration c USING (backup_configuration_id)
    WHERE s.backup_configuration_id = p_id;
END //
CREATE PROCEDURE spGetBackupConfigurationEmailPreferences(IN p_id INT)
BEGIN
    SELECT backup_configuration_id, CompletedNotification, FailedNotification, email_address
    FROM BackupConfiguration WHERE backup_configuration_id = p_id;
END //
CREATE PROCEDURE spUpdateBackupConfigurationActiveStatus(IN p_id INT, IN p_active TINYINT(1), IN p_lub VARCHAR(255))
BEGIN
    UPDATE BackupConfiguration SET is_active = p_active, LUB = p_lub, LUD = UTC_TIMESTAMP(3) WHERE backup_configuration_id = p_id;
END //
DELIMITER ;
