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

-- Dealers and employees: col 0 says whether the record is enabled; their passwords; and, per
-- id, IMEI and MAC, the OTP record (col 0 locked, col 1 since when) and a log of each send.
-- The sends counted are those since the last lock, which clears them.

CREATE TABLE IF NOT EXISTS dealer (
    dealer_code VARCHAR(50) PRIMARY KEY,
    enabled INT NOT NULL DEFAULT 1,
    email VARCHAR(100) NOT NULL,
    mobile VARCHAR(20) NOT NULL,
    dealer_name VARCHAR(100),
    country VARCHAR(50) NOT NULL
);

CREATE TABLE IF NOT EXISTS dealer_password (
    dealer_code VARCHAR(50) PRIMARY KEY,
    pwd VARCHAR(50) NOT NULL,
    created_on DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS dealer_otp (
    dealer_code VARCHAR(50) NOT NULL,
    device_imei VARCHAR(50) NOT NULL,
    device_mac VARCHAR(50) NOT NULL,
    locked INT NOT NULL DEFAULT 0,
    lock_time DATETIME NOT NULL,
    PRIMARY KEY (dealer_code, device_imei, device_mac)
);

CREATE TABLE IF NOT EXISTS dealer_otp_log (
    dealer_code VARCHAR(50) NOT NULL,
    device_imei VARCHAR(50) NOT NULL,
    device_mac VARCHAR(50) NOT NULL,
    sent_on DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS employee (
    employee_code VARCHAR(50) PRIMARY KEY,
    enabled INT NOT NULL DEFAULT 1,
    email VARCHAR(100) NOT NULL,
    mobile VARCHAR(20) NOT NULL,
    employee_name VARCHAR(100),
    country VARCHAR(50) NOT NULL
);

CREATE TABLE IF NOT EXISTS employee_password (
    employee_code VARCHAR(50) PRIMARY KEY,
    pwd VARCHAR(50) NOT NULL,
    created_on DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS employee_otp (
    employee_code VARCHAR(50) NOT NULL,
    device_imei VARCHAR(50) NOT NULL,
    device_mac VARCHAR(50) NOT NULL,
    locked INT NOT NULL DEFAULT 0,
    lock_time DATETIME NOT NULL,
    PRIMARY KEY (employee_code, device_imei, device_mac)
);

CREATE TABLE IF NOT EXISTS employee_otp_log (
    employee_code VARCHAR(50) NOT NULL,
    device_imei VARCHAR(50) NOT NULL,
    device_mac VARCHAR(50) NOT NULL,
    sent_on DATETIME NOT NULL
);

DELIMITER //

CREATE OR REPLACE PROCEDURE GetDealerDetails(Dealerid VARCHAR(50))
BEGIN
    SELECT enabled, dealer_code, email, mobile, dealer_name, country FROM dealer WHERE dealer_code = Dealerid;
END//

CREATE OR REPLACE PROCEDURE DealerCheckAuthenticate(Dealerid VARCHAR(50))
BEGIN
    SELECT pwd FROM dealer_password WHERE dealer_code = Dealerid;
END//

CREATE OR REPLACE PROCEDURE InsertDealerPasswordDetails(Password VARCHAR(50), Dealerid VARCHAR(50))
BEGIN
    INSERT INTO dealer_password (dealer_code, pwd) VALUES (Dealerid, Password);
END//

CREATE OR REPLACE PROCEDURE DealerOtpLock(Id VARCHAR(50), Imei VARCHAR(50), MacId VARCHAR(50))
BEGIN
    SELECT locked, lock_time FROM dealer_otp WHERE dealer_code = Id AND device_imei = Imei AND device_mac = MacId;
END//

CREATE OR REPLACE PROCEDURE DealerOtpCount(Id VARCHAR(50), Imei VARCHAR(50), MacId VARCHAR(50), dateTime DATETIME)
BEGIN
    DECLARE sends INT;
    SELECT COUNT(*) INTO sends FROM dealer_otp_log WHERE dealer_code = Id AND device_imei = Imei AND device_mac = MacId AND sent_on <= dateTime;
    SELECT sends;
END//

CREATE OR REPLACE PROCEDURE UpdateDealerOtpLock(Id VARCHAR(50), Imei VARCHAR(50), MacId VARCHAR(50))
BEGIN
    UPDATE dealer_otp SET locked = 1, lock_time = NOW() WHERE dealer_code = Id AND device_imei = Imei AND device_mac = MacId;
    DELETE FROM dealer_otp_log WHERE dealer_code = Id AND device_imei = Imei AND device_mac = MacId;
END//

CREATE OR REPLACE PROCEDURE WorkshopId(Id VARCHAR(50), Imei VARCHAR(50), MacId VARCHAR(50))
BEGIN
    SELECT dealer_code FROM dealer_otp WHERE dealer_code = Id AND device_imei = Imei AND device_mac = MacId;
END//

CREATE OR REPLACE PROCEDURE UpdateOtp(LoginTime DATETIME, Imei VARCHAR(50), MacId VARCHAR(50), Id VARCHAR(50))
BEGIN
    INSERT INTO dealer_otp_log (dealer_code, device_imei, device_mac, sent_on) VALUES (Id, Imei, MacId, LoginTime);
END//

CREATE OR REPLACE PROCEDURE InsertDealerData(LoginTime DATETIME, Imei VARCHAR(50), MacId VARCHAR(50), Id VARCHAR(50))
BEGIN
    INSERT INTO dealer_otp (dealer_code, device_imei, device_mac, lock_time) VALUES (Id, Imei, MacId, LoginTime);
    INSERT INTO dealer_otp_log (dealer_code, device_imei, device_mac, sent_on) VALUES (Id, Imei, MacId, LoginTime);
END//

CREATE OR REPLACE PROCEDURE GetEmployeeDetailsById(EmployeeId VARCHAR(50))
BEGIN
    SELECT enabled, employee_code, email, mobile, employee_name, country FROM employee WHERE employee_code = EmployeeId;
END//

CREATE OR REPLACE PROCEDURE CheckAuthenticateEmployee(EmployeeId VARCHAR(50))
BEGIN
    SELECT pwd FROM employee_password WHERE employee_code = EmployeeId;
END//

CREATE OR REPLACE PROCEDURE InsertEmployeePasswordDetails(Password VARCHAR(50), EmployeeId VARCHAR(50))
BEGIN
    INSERT INTO employee_password (employee_code, pwd) VALUES (EmployeeId, Password);
END//

CREATE OR REPLACE PROCEDURE EmployeeOtpLock(Id VARCHAR(50), Imei VARCHAR(50), MacId VARCHAR(50))
BEGIN
    SELECT locked, lock_time FROM employee_otp WHERE employee_code = Id AND device_imei = Imei AND device_mac = MacId;
END//

CREATE OR REPLACE PROCEDURE EmployeeOtpCount(Id VARCHAR(50), Imei VARCHAR(50), MacId VARCHAR(50), dateTime DATETIME)
BEGIN
    DECLARE sends INT;
    SELECT COUNT(*) INTO sends FROM employee_otp_log WHERE employee_code = Id AND device_imei = Imei AND device_mac = MacId AND sent_on <= dateTime;
    SELECT sends;
END//

CREATE OR REPLACE PROCEDURE UpdateEmployeeOtpLock(Id VARCHAR(50), Imei VARCHAR(50), MacId VARCHAR(50))
BEGIN
    UPDATE employee_otp SET locked = 1, lock_time = NOW() WHERE employee_code = Id AND device_imei = Imei AND device_mac = MacId;
    DELETE FROM employee_otp_log WHERE employee_code = Id AND device_imei = Imei AND device_mac = MacId;
END//

CREATE OR REPLACE PROCEDURE EmployeeId(Id VARCHAR(50), Imei VARCHAR(50), MacId VARCHAR(50))
BEGIN
    SELECT employee_code FROM employee_otp WHERE employee_code = Id AND device_imei = Imei AND device_mac = MacId;
END//

CREATE OR REPLACE PROCEDURE UpdateEmployeeOtp(LoginTime DATETIME, Imei VARCHAR(50), MacId VARCHAR(50), Id VARCHAR(50))
BEGIN
    INSERT INTO employee_otp_log (employee_code, device_imei, device_mac, sent_on) VALUES (Id, Imei, MacId, LoginTime);
END//

CREATE OR REPLACE PROCEDURE InsertEmployeedata(LoginTime DATETIME, Imei VARCHAR(50), MacId VARCHAR(50), Id VARCHAR(50))
BEGIN
    INSERT INTO employee_otp (employee_code, device_imei, device_mac, lock_time) VALUES (Id, Imei, MacId, LoginTime);
    INSERT INTO employee_otp_log (employee_code, device_imei, device_mac, sent_on) VALUES (Id, Imei, MacId, LoginTime);
END//

DELIMITER ;

-- Datasets: an ECU's datasets, the employees each one is for, and where each file of a dataset
-- lies in Cloud Storage. The names come back in one row, joined by commas.

CREATE TABLE IF NOT EXISTS dataset (
    dataset VARCHAR(100) PRIMARY KEY,
    ecu VARCHAR(50) NOT NULL
);

CREATE TABLE IF NOT EXISTS dataset_employee (
    dataset VARCHAR(100) NOT NULL,
    employee_code VARCHAR(50) NOT NULL,
    PRIMARY KEY (dataset, employee_code)
);

CREATE TABLE IF NOT EXISTS dataset_file (
    dataset VARCHAR(100) NOT NULL,
    file_name VARCHAR(100) NOT NULL,
    bucket VARCHAR(100) NOT NULL,
    object_path VARCHAR(255) NOT NULL,
    PRIMARY KEY (dataset, file_name)
);

DELIMITER //

CREATE OR REPLACE PROCEDURE GetAllDatasetNamesForWorkshop(EcuName VARCHAR(50))
BEGIN
    SELECT GROUP_CONCAT(dataset ORDER BY dataset) FROM dataset WHERE ecu = EcuName HAVING COUNT(*) > 0;
END//

CREATE OR REPLACE PROCEDURE GetDatasetNameForEmployee(EcuName VARCHAR(50), EmployeeId VARCHAR(50))
BEGIN
    SELECT GROUP_CONCAT(d.dataset ORDER BY d.dataset) FROM dataset d
        JOIN dataset_employee e ON e.dataset = d.dataset
        WHERE d.ecu = EcuName AND e.employee_code = EmployeeId HAVING COUNT(*) > 0;
END//

CREATE OR REPLACE PROCEDURE GetDatasetFilePath(DatasetName VARCHAR(100), FileName VARCHAR(100))
BEGIN
    SELECT CONCAT(bucket, ',', object_path) FROM dataset_file WHERE dataset = DatasetName AND file_name = FileName;
END//

DELIMITER ;

-- Tool assignment: a tool holds at most two IMEI numbers; where one is assigned, the tool goes
-- to the workshop, and the workshop gets the permitted activities.

DELIMITER //

CREATE OR REPLACE PROCEDURE AssignImeiToTool(tool_serial_no VARCHAR(50), imei_no VARCHAR(50), workshop_id VARCHAR(50),
    permitted_activities VARCHAR(255), OUT result VARCHAR(255))
BEGIN
    DECLARE tools INT;
    DECLARE first_imei, second_imei VARCHAR(50);
    SELECT COUNT(*), MAX(imei1), MAX(imei2) INTO tools, first_imei, second_imei FROM tool WHERE serial_no = tool_serial_no;
    IF tools = 0 THEN
        SET result = 'Tool serial number is not present.';
    ELSEIF imei_no = first_imei AND second_imei IS NULL THEN
        SET result = 'Provided IMEI number is already assigned to the tool.';
    ELSEIF imei_no IN (first_imei, second_imei) THEN
        SET result = 'Provided IMEI number matches one of the already assigned IMEI numbers.';
    ELSEIF second_imei IS NOT NULL THEN
        SET result = 'Two IMEI numbers are already assigned to the tool.';
    ELSE
        IF first_imei IS NULL THEN
            SET first_imei = imei_no;
        ELSE
            SET second_imei = imei_no;
        END IF;
        UPDATE tool SET imei1 = first_imei, imei2 = second_imei, workshop = workshop_id WHERE serial_no = tool_serial_no;
        INSERT INTO workshop (workshop_code, activities) VALUES (workshop_id, permitted_activities)
            ON DUPLICATE KEY UPDATE activities = permitted_activities;
        SET result = 'Assigning the IMEI number to the tool as no IMEI number is assigned or only one is assigned.';
    END IF;
END//

DELIMITER ;

-- Reports: software updates, flashing and DTC reports, each row as the service sends it.

CREATE TABLE IF NOT EXISTS sft_update_log (
    dealer_code VARCHAR(50),
    version_no VARCHAR(50),
    device_imei VARCHAR(50),
    device_mac VARCHAR(50),
    inserted_on VARCHAR(50)
);

CREATE TABLE IF NOT EXISTS flashing_report (
    vin_no VARCHAR(50),
    time_stamp VARCHAR(50),
    ecu VARCHAR(50),
    dataset VARCHAR(100),
    tact_time VARCHAR(50),
    flashing_status VARCHAR(50),
    dtc_codes TEXT,
    dealer_code VARCHAR(50),
    tool_serial VARCHAR(50)
);

CREATE TABLE IF NOT EXISTS dtc_report (
    workshop_code VARCHAR(50),
    dtc_codes TEXT,
    ecu VARCHAR(50),
    vin_no VARCHAR(50),
    device_imei VARCHAR(50),
    device_mac VARCHAR(50),
    tool_serial VARCHAR(50)
);

DELIMITER //

CREATE OR REPLACE PROCEDURE InsertSftUpdateLog(Dealerid VARCHAR(50), Version VARCHAR(50), Iemi VARCHAR(50), Macid VARCHAR(50), InsertedOn VARCHAR(50))
BEGIN
    INSERT INTO sft_update_log VALUES (Dealerid, Version, Iemi, Macid, InsertedOn);
END//

CREATE OR REPLACE PROCEDURE InsertFlashingAndDtcReport(Vin VARCHAR(50), TimeStamp VARCHAR(50), EcuName VARCHAR(50), DatasetName VARCHAR(100),
    TactTime VARCHAR(50), FlashingStatus VARCHAR(50), Dtc TEXT, DealerId VARCHAR(50))
BEGIN
    INSERT INTO flashing_report VALUES (Vin, TimeStamp, EcuName, DatasetName, TactTime, FlashingStatus, Dtc, DealerId, NULL);
END//

CREATE OR REPLACE PROCEDURE InsertFlashingReportNew(Vin VARCHAR(50), TimeStamp VARCHAR(50), EcuName VARCHAR(50), DatasetName VARCHAR(100),
    TactTime VARCHAR(50), FlashingStatus VARCHAR(50), Dtc TEXT, DealerId VARCHAR(50), ToolSerialNo VARCHAR(50))
BEGIN
    INSERT INTO flashing_report VALUES (Vin, TimeStamp, EcuName, DatasetName, TactTime, FlashingStatus, Dtc, DealerId, ToolSerialNo);
END//

CREATE OR REPLACE PROCEDURE InsertDtc(WorkshopId VARCHAR(50), DtcCodes TEXT, EcuName VARCHAR(50), Vin VARCHAR(50), Iemi VARCHAR(50), MacId VARCHAR(50))
BEGIN
    INSERT INTO dtc_report VALUES (WorkshopId, DtcCodes, EcuName, Vin, Iemi, MacId, NULL);
END//

CREATE OR REPLACE PROCEDURE InsertDtcWithToolSerialNo(WorkshopId VARCHAR(50), DtcCodes TEXT, EcuName VARCHAR(50), Vin VARCHAR(50),
    Iemi VARCHAR(50), MacId VARCHAR(50), ToolSerialNo VARCHAR(50))
BEGIN
    INSERT INTO dtc_report VALUES (WorkshopId, DtcCodes, EcuName, Vin, Iemi, MacId, ToolSerialNo);
END//

DELIMITER ;
