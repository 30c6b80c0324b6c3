-- Stand-in for the access reader's event database (another program's SQL Server database, not had here).
-- It holds only what the event query in Zeus.button1_Click reads, so that its T-SQL runs on MariaDB unchanged:
-- dateadd(s, ...) reads the column s, whose value is 's'. No rows: events are the input.
CREATE TABLE IF NOT EXISTS TB_EVENT_LOG (
    nDateTime INT NOT NULL,
    nUserID INT NOT NULL,
    s CHAR(1) NOT NULL DEFAULT 's'
);

DROP FUNCTION IF EXISTS dateadd;
CREATE FUNCTION dateadd(part VARCHAR(10), n INT, d DATETIME) RETURNS DATETIME DETERMINISTIC
    RETURN IF(part = 's', d + INTERVAL n SECOND, NULL);
