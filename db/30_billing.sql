-- Billing database: queued billing events (read back and marked by the billing service)
-- and container-size snapshots for billing audit. Safe to load twice.
CREATE DATABASE IF NOT EXISTS Billing;
USE Billing;

CREATE TABLE IF NOT EXISTS BillingQueue (
    billing_queue_id         INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    server_id                VARCHAR(100) NULL,
    host_guid                VARCHAR(100) NULL,
    server_datacenter        VARCHAR(20)  NULL,
    machine_agent_id         INT          NULL,
    domain_username_id       INT          NOT NULL,
    billing_event_message_id VARCHAR(100) NOT NULL,
    the_event                TEXT         NULL,
    event_type               INT          NOT NULL,
    event_start_time         DATETIME(3)  NULL,
    event_end_time           DATETIME(3)  NULL,
    event_trigger            INT          NULL,
    event_time               DATETIME(3)  NULL,
    status                   VARCHAR(20)  NOT NULL DEFAULT 'Queued',
    http_response_code       INT          NULL,
    http_response_message    TEXT         NULL,
    sent_time                DATETIME(3)  NULL,
    LUB                      VARCHAR(255) NULL,
    LUD                      DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3)
);

CREATE TABLE IF NOT EXISTS ContainerSizeBillingAudit (
    container_size_id  INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    host_server_id     VARCHAR(100) NULL,
    host_server_host_id VARCHAR(100) NULL,
    machine_agent_id   INT          NOT NULL,
    total_storage      DOUBLE       NULL,
    storage_unit       VARCHAR(10)  NULL,
    total_objects      BIGINT       NULL,
    LUB                VARCHAR(255) NULL,
    LUD                DATETIME(3)  NOT NULL DEFAULT UTC_TIMESTAMP(3)
);

DELIMITER //

DROP PROCEDURE IF EXISTS spQueueBillingEvent //
CREATE PROCEDURE spQueueBillingEvent(IN hostServerId VARCHAR(100), IN hostServerGuid VARCHAR(100),
    IN serverDatacenter VARCHAR(20), IN machineAgentId INT, IN domainUsernameId INT,
    IN billingEventMessageId VARCHAR(100), IN theEvent TEXT, IN eventType INT,
    IN eventStartTime DATETIME(3), IN eventEndTime DATETIME(3), IN eventTrigger INT,
    IN eventTime DATETIME(3), IN auditName VARCHAR(255))
BEGIN
    INSERT INTO BillingQueue (server_id, host_guid, server_datacenter, machine_agent_id,
        domain_username_id, billing_event_message_id, the_event, event_type, event_start_time,
        event_end_time, event_trigger, event_time, LUB)
    VALUES (hostServerId, hostServerGuid, serverDatacenter, machineAgentId, domainUsernameId,
        billingEventMessageId, theEvent, eventType, eventStartTime, eventEndTime, eventTrigger,
        eventTime, auditName);
    SELECT LAST_INSERT_ID() AS billing_queue_id;
END //

DROP PROCEDURE IF EXISTS spGetQueuedBillingEvents //
CREATE PROCEDURE spGetQueuedBillingEvents()
BEGIN
    SELECT billing_queue_id, domain_username_id, billing_event_message_id, the_event, event_type,
           server_id, host_guid, server_datacenter, machine_agent_id, status
      FROM BillingQueue WHERE status = 'Queued' ORDER BY billing_queue_id;
END //

-- A success marks the row Sent; a failure leaves it Failed so it is not re-sent blindly.
DROP PROCEDURE IF EXISTS spUpdateBillingQueueStatus //
CREATE PROCEDURE spUpdateBillingQueueStatus(IN billingQueueId INT, IN billingEventId VARCHAR(100),
    IN succeeded TINYINT(1), IN httpResponseCode INT, IN httpResponseMessage TEXT, IN auditName VARCHAR(255))
BEGIN
    UPDATE BillingQueue
       SET status = IF(succeeded, 'Sent', 'Failed'), http_response_code = httpResponseCode,
           http_response_message = httpResponseMessage, sent_time = UTC_TIMESTAMP(3),
           LUB = auditName, LUD = UTC_TIMESTAMP(3)
     WHERE billing_queue_id = billingQueueId
       AND (billingEventId IS NULL OR billing_event_message_id = billingEventId);
    SELECT ROW_COUNT() AS rows_updated;
END //

DROP PROCEDURE IF EXISTS spInsertContainerSizeForBillingAudit //
CREATE PROCEDURE spInsertContainerSizeForBillingAudit(IN hostServerId VARCHAR(100),
    IN hostServerHostId VARCHAR(100), IN machineAgentId INT, IN totalStorage DOUBLE,
    IN storageUnit VARCHAR(10), IN totalObjects BIGINT, IN auditName VARCHAR(255))
BEGIN
    INSERT INTO ContainerSizeBillingAudit (host_server_id, host_server_host_id, machine_agent_id,
        total_storage, storage_unit, total_objects, LUB)
    VALUES (hostServerId, hostServerHostId, machineAgentId, totalStorage, storageUnit, totalObjects, auditName);
    SELECT LAST_INSERT_ID() AS container_size_id;
END //

DELIMITER ;
