-- Auditing database: Kronos user events and status-dashboard checks. Safe to load twice.
CREATE DATABASE IF NOT EXISTS Auditing;
USE Auditing;

CREATE TABLE IF NOT EXISTS KronosEvent (
    kronos_event_id    INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    domain_username_id INT          NOT NULL,
    machine_agent_id   INT          NULL,
    event_type         INT          NOT NULL,
    web_request_guid   VARCHAR(40)  NULL,
    exception_id       INT          NULL,
    event_time         DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3),
    LUB                VARCHAR(255) NULL,
    LUD                DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3)
);

-- Base URLs of the subsystems the status dashboard checks.
CREATE TABLE IF NOT EXISTS StatusDashboardSubSystem (
    env       VARCHAR(50)  NOT NULL,
    culture   VARCHAR(20)  NOT NULL,
    category  VARCHAR(100) NOT NULL,
    the_value VARCHAR(500) NOT NULL,
    PRIMARY KEY (env, culture, category, the_value)
);

CREATE TABLE IF NOT EXISTS StatusDashboard (
    status_dashboard_id INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    sub_system          VARCHAR(100) NULL,
    url                 VARCHAR(500) NULL,
    status              VARCHAR(50)  NULL,
    time_stamp          DATETIME(3)  NULL,
    env                 VARCHAR(50)  NULL,
    culture             VARCHAR(20)  NULL,
    LUB                 VARCHAR(255) NULL,
    run_id              VARCHAR(100) NULL,
    errors              TEXT         NULL,
    LUD                 DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3)
);

DELIMITER //

DROP PROCEDURE IF EXISTS spInsertKronosEvent //
CREATE PROCEDURE spInsertKronosEvent(IN domainUsernameId INT, IN machineAgentId INT, IN eventType INT,
    IN webRequestGuid VARCHAR(40), IN exceptionId INT, IN auditName VARCHAR(255))
BEGIN
    INSERT INTO KronosEvent (domain_username_id, machine_agent_id, event_type, web_request_guid, exception_id, LUB)
    VALUES (domainUsernameId, machineAgentId, eventType, NULLIF(webRequestGuid, ''), exceptionId, auditName);
END //

DROP PROCEDURE IF EXISTS spGetStatusDashboardSubSystem //
CREATE PROCEDURE spGetStatusDashboardSubSystem(IN theEnv VARCHAR(50), IN theCulture VARCHAR(20), IN theCategory VARCHAR(100))
BEGIN
    SELECT the_value, env, culture FROM StatusDashboardSubSystem
     WHERE (theEnv IS NULL OR env = theEnv) AND (theCulture IS NULL OR culture = theCulture)
       AND (theCategory IS NULL OR category = theCategory);
END //

DROP PROCEDURE IF EXISTS spInsertStatusDashboard //
CREATE PROCEDURE spInsertStatusDashboard(IN subSystem VARCHAR(100), IN theUrl VARCHAR(500),
    IN theStatus VARCHAR(50), IN timeStamp DATETIME(3), IN theEnv VARCHAR(50), IN theCulture VARCHAR(20),
    IN auditName VARCHAR(255), IN runId VARCHAR(100), IN theErrors TEXT)
BEGIN
    INSERT INTO StatusDashboard (sub_system, url, status, time_stamp, env, culture, LUB, run_id, errors)
    VALUES (subSystem, theUrl, theStatus, timeStamp, theEnv, theCulture, auditName, runId, theErrors);
END //

DELIMITER ;
