-- KS_Object tables, inferred from the columns the DAOs read and the parameters they pass.
-- Names are lower-case (the stand-in lower-cases [bracketed] names). Audit columns follow the
-- product's pattern: created_user/created_dt/created_version, changed_user/changed_dt/changed_version.

-- Settings: app settings (getAppSettingByKey, getAppSettingParams by type) and parameters
-- (getParamSetting), keyed by code; the product version row (getKSVersion); module pause flags
-- ("Server Pause V10 <serverId>", written by updateStatusModuleStatus: 'N' = not started).
CREATE TABLE param (
    id              serial PRIMARY KEY,
    type            varchar(64),
    code            varchar(128) NOT NULL,
    codevalue       text,
    description     text,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);
CREATE UNIQUE INDEX param_code ON param (lower(code));

-- Pick lists (PickListDAO.GetPickListByTableName): description -> value per table/parameter.
CREATE TABLE picklist (
    id          serial PRIMARY KEY,
    table_name  varchar(64) NOT NULL,
    param_name  varchar(128),
    description text,
    value       text,
    sort_order  int
);

-- Module (server) status rows, one per server id (updateStatus, clearAllModules).
CREATE TABLE status (
    id              serial PRIMARY KEY,
    serverid        int NOT NULL UNIQUE,
    server          varchar(128),
    current         varchar(64),
    description     text,
    errormessage    text,
    computername    varchar(128),
    username        varchar(128),
    osplatform      varchar(64),
    osversion       varchar(64),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);

-- Requests to start a module (enableModule), read by the service (getMessageDetails) and marked
-- read (updateMessageDetails).
CREATE TABLE message (
    id         serial PRIMARY KEY,
    serverid   int NOT NULL UNIQUE,
    readstatus boolean NOT NULL DEFAULT false,
    created_dt timestamp DEFAULT LOCALTIMESTAMP,
    changed_dt timestamp
);

-- Licences (getLicenses). The database ships with none.
CREATE TABLE license (
    licid          serial PRIMARY KEY,
    liccode        text,
    licowner       text,
    lictype        varchar(64),
    liclevel       varchar(1),
    expirationdate timestamp,
    maxusers       int,
    numconnections int,
    ksversion      varchar(32),
    applicationid  int,
    server         varchar(128)
);

-- Users of the portal (getLoginInfo, saveLoginDetails); user name and password are stored
-- encrypted by the code (KSCrypt).
CREATE TABLE role (
    id              serial PRIMARY KEY,
    rolename        varchar(64),
    roledescription text,
    system_entity   boolean NOT NULL DEFAULT false,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    changed_user    varchar(64),
    changed_dt      timestamp
);
CREATE TABLE admin (
    id              serial PRIMARY KEY,
    username        text NOT NULL,
    passwd          text,
    description     text,
    role_id         int,
    active          boolean NOT NULL DEFAULT true,
    system_entity   boolean NOT NULL DEFAULT false,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);
CREATE TABLE entitlement (
    id          serial PRIMARY KEY,
    name        varchar(128),
    description text,
    category    varchar(128),
    level       varchar(64)
);
CREATE TABLE role_entitlement (
    role_id        int NOT NULL,
    entitlement_id int NOT NULL,
    PRIMARY KEY (role_id, entitlement_id)
);

-- Portal sessions, one row per refresh token (saveLoginStatus, updateLoginStatus, ...).
CREATE TABLE login_status (
    id                  serial PRIMARY KEY,
    user_id             int,
    ksname              text,
    computerdescription text,
    usernamedescription text,
    program             text,
    osplatform          text,
    osversion           text,
    logintoken          text,
    login_dt            timestamp DEFAULT LOCALTIMESTAMP,
    changed_dt          timestamp DEFAULT LOCALTIMESTAMP,
    created_version     varchar(32),
    changed_version     varchar(32)
);

-- Holidays (HolidayDAO), used by the schedules.
CREATE TABLE holiday (
    id              serial PRIMARY KEY,
    description     varchar(128),
    dayoff_d        timestamp,
    perpetual       boolean NOT NULL DEFAULT false,
    active          boolean NOT NULL DEFAULT true,
    notes           text,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);

-- Client database connections (ConnectionDAO) and their properties.
CREATE TABLE connection (
    id                   serial PRIMARY KEY,
    description          varchar(128),
    epak_id              int,
    type                 int,
    dsnless              int,
    odbctype             varchar(64),
    data_provider        varchar(128),
    date_char            varchar(8),
    alias_char_left      varchar(8),
    alias_char_right     varchar(8),
    as_char              varchar(8),
    link_char_left       varchar(8),
    link_char_right      varchar(8),
    link_remparen        boolean,
    command_timeout      int,
    apiname              varchar(128),
    apiusername          text,
    apipassword          text,
    username             text,
    password             text,
    conn_string_override boolean,
    conn_string_data     text,
    ukey                 varchar(64),
    created_user         varchar(64),
    created_dt           timestamp DEFAULT LOCALTIMESTAMP,
    created_version      varchar(32),
    changed_user         varchar(64),
    changed_dt           timestamp,
    changed_version      varchar(32)
);
CREATE TABLE connection_properties (
    id            serial PRIMARY KEY,
    connection_id int NOT NULL REFERENCES connection (id) ON DELETE CASCADE,
    name          varchar(128),
    value         text,
    encrypted     boolean NOT NULL DEFAULT false
);
