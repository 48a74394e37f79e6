-- What the code needs to run: the product version row that the service compares with
-- KSServiceUtility's Constant.KSCURRENTVERSION. No licence, no users (the installer's job).
INSERT INTO param (type, code, codevalue, description, created_user, created_version)
VALUES ('System', 'KSVersion', '2018.10.0', 'Database version', 'install', '2018.10.0');
