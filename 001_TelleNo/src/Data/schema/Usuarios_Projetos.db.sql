CREATE TABLE IF NOT EXISTS autorizados (
    usuario TEXT,
    projeto TEXT,
    empresa TEXT
);
