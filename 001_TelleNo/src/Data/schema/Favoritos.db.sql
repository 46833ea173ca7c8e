CREATE TABLE IF NOT EXISTS tfavoritos (
    empresa TEXT,
    projeto TEXT,
    usuario TEXT
);
