CREATE TABLE IF NOT EXISTS aplicativos (
    empresa TEXT,
    modulo TEXT,
    tipomodulo TEXT,
    amigavel TEXT,
    image TEXT,
    quandocriou TEXT
);
