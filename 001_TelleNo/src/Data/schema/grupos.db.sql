CREATE TABLE IF NOT EXISTS grupos (
    empresa TEXT NOT NULL,
    nome TEXT NOT NULL,
    ordemg INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (empresa, nome)
);
