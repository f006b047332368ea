-- Back end's tables and stored procedures, on MariaDB (the SQL Server stand-in in stubs/ runs
-- each procedure call here). Two databases: lornerex (str_url) and lornerex_bin (str_url_bin).
-- Safe to load again: it creates only what is missing and replaces the procedures.

CREATE DATABASE IF NOT EXISTS lornerex;
CREATE DATABASE IF NOT EXISTS lornerex_bin;

USE lornerex_bin;

CREATE TABLE IF NOT EXISTS firmware (
    id INT AUTO_INCREMENT PRIMARY KEY,
    version_no VARCHAR(50) NOT NULL UNIQUE,
    bucket VARCHAR(100) NOT NULL,
    object_path VARCHAR(255) NOT NULL
);

DELIMITER //

CREATE OR REPLACE PROCEDURE GetAlLatestFirmwareVersion()
BEGIN
    SELECT version_no FROM firmware ORDER BY id DESC LIMIT 1;
END//

CREATE OR REPLACE PROCEDURE CheckIfLatestVersion(userVersion VARCHAR(50))
BEGIN
    SELECT IF(userVersion = (SELECT version_no FROM firmware ORDER BY id DESC LIMIT 1), 0, -1);
END//

CREATE OR REPLACE PROCEDURE GetFirmwareFileLinkAL(Version VARCHAR(50))
BEGIN
    SELECT CONCAT(bucket, ',', object_path) FROM firmware WHERE version_no = Version;
END//

DELIMITER ;

USE lornerex;

CREATE TABLE IF NOT EXISTS elite_token (
    user_code VARCHAR(50) NOT NULL,
    imei VARCHAR(50) NOT NULL,
    mac VARCHAR(50) NOT NULL,
    guid_key VARCHAR(50) NOT NULL,
    url_name VARCHAR(100) NOT NULL,
    created_on DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS tool (
    serial_no VARCHAR(50) PRIMARY KEY,
    active INT NOT NULL DEFAULT 1,
    imei1 VARCHAR(50),
    imei2 VARCHAR(50),
    workshop VARCHAR(50)
);

CREATE TABLE IF NOT EXISTS workshop (
    workshop_code VARCHAR(50) PRIMARY KEY,
    activities VARCHAR(255) NOT NULL
);

DELIMITER //

CREATE OR REPLACE PROCEDURE InsertEliteToken(Userid VARCHAR(50), Iemi VARCHAR(50), Macid VARCHAR(50), GUID VARCHAR(50), Url VARCHAR(100))
BEGIN
    INSERT INTO elite_token (user_code, imei, mac, guid_key, url_name) VALUES (Userid, Iemi, Macid, GUID, Url);
END//

CREATE OR REPLACE PROCEDURE EliteGetIemiKey(Iemi VARCHAR(50), GUID VARCHAR(50), Del_Code VARCHAR(50))
BEGIN
    SELECT guid_key FROM elite_token WHERE imei = Iemi AND guid_key = GUID AND user_code = Del_Code;
END//

CREATE OR REPLACE PROCEDURE GetToolDetailsBySerialNo(ToolSerialno VARCHAR(50))
BEGIN
    SELECT serial_no, active, imei1, imei2, workshop FROM tool WHERE serial_no = ToolSerialno;
END//

CREATE OR REPLACE PROCEDURE GetPermittedActivitiesById(WorkshopId VARCHAR(50))
BEGIN
    SELECT activities FROM workshop WHERE workshop_code = WorkshopId;
END//

DELIMITER ;
