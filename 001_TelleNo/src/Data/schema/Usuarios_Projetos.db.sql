CREATE TABLE IF NOT EXISTS autorizados (
    projeto TEXT NOT NULL,
    usuario TEXT NOT NULL,
    empresa TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (projeto, usuario, empresa)
);
