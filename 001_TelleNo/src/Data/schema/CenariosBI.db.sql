CREATE TABLE IF NOT EXISTS cenarios (
    empresa TEXT,
    modulo TEXT,
    cenario TEXT,
    criador TEXT,
    ngrafico TEXT,
    publico TEXT,
    linha TEXT,
    coluna TEXT,
    area TEXT,
    UNIQUE (empresa, modulo, cenario)
);
