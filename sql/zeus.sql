-- Zeus's own tables. transactions_accesos lives in the database behind DSN asistencia_zeus,
-- seg_usuario in the one behind DSN db_suprema, where the login check reads it.
CREATE TABLE IF NOT EXISTS asistencia_zeus.transactions_accesos (
    id INT NOT NULL PRIMARY KEY,
    date_n DATE,
    time_n TIME,
    pin VARCHAR(20),
    ip VARCHAR(20)
);

CREATE TABLE IF NOT EXISTS db_suprema.seg_usuario (
    usua_clave VARCHAR(30) NOT NULL,
    usua_passwd VARCHAR(30) NOT NULL
);
