-- KS_Inbox: mail received by the ERS module. Only the inbox table that ERSDAO's text commands
-- name is here so far (CleanUpInbox: DELETE FROM dbo.INBOX WHERE email_account_id = ... AND
-- created_dt < ...); the mail-type tables come with the ERS module.
CREATE TABLE inbox (
    id               serial PRIMARY KEY,
    message_id       text,
    email_account_id int,
    created_dt       timestamp DEFAULT LOCALTIMESTAMP
);
