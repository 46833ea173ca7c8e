CREATE TABLE IF NOT EXISTS whatsapp (
    chave TEXT PRIMARY KEY,
    dados TEXT,
    data TEXT,
    outro TEXT
);
