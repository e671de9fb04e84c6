-- Tables that ReaderUtils reads and writes, with the columns its SQL uses.

-- AgentStatus, AgentStatus2
CREATE TABLE utility_status (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    UtilityName VARCHAR(255),
    Module VARCHAR(255),
    Status CHAR(1),
    StatusDetail TEXT,
    StatusTime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
    NextRunTime TIMESTAMP NULL,
    Version VARCHAR(50),
    SystemIP VARCHAR(50),
    SystemName VARCHAR(255)
);

-- ContentGroups
CREATE TABLE sr_users (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    usr_username VARCHAR(255) NOT NULL,
    usr_password VARCHAR(255) NOT NULL,
    usr_hub INT NULL
);

CREATE TABLE sr_users_hub (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    hub_name VARCHAR(255) NOT NULL
);

CREATE TABLE sr_users_hub_access (
    userID INT NOT NULL,
    hubID INT NOT NULL
);

-- MySqlDbHelper.GetConfigValueAsync
CREATE TABLE smc_preferences (
    KeyName VARCHAR(255) NOT NULL PRIMARY KEY,
    KeyValue TEXT
);

-- SourceTracking
CREATE TABLE data_source (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    data_type VARCHAR(50),
    name VARCHAR(255),
    short_name VARCHAR(255),
    app_guid VARCHAR(64),
    app_name VARCHAR(255),
    url VARCHAR(1024),
    customID VARCHAR(255)
);
