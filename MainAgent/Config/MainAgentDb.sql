-- The MainAgent database: the components it manages and its settings.
CREATE TABLE SystemComponents (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    fqdn TEXT NOT NULL,
    ip_address TEXT,
    name TEXT,
    type TEXT,
    status INTEGER NOT NULL DEFAULT 0,
    comp_version TEXT,
    serial_num TEXT,
    up_time TEXT
);
CREATE TABLE Settings (
    name TEXT PRIMARY KEY NOT NULL,
    value TEXT,
    type INTEGER NOT NULL DEFAULT 0
);
