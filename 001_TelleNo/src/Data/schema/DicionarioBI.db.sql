CREATE TABLE IF NOT EXISTS dicionario (
    empresa TEXT,
    modulo TEXT,
    campo TEXT,
    amigavel TEXT,
    tooltip TEXT,
    visivel TEXT,
    formatacao TEXT,
    tamanho TEXT,
    customizado TEXT,
    cdatas TEXT,
    cpercentuais TEXT,
    cpercentuaisv8 TEXT,
    naomostrartotais TEXT,
    cabecalhomodo TEXT
);
CREATE TABLE IF NOT EXISTS CamposCalculados (
    empresa TEXT,
    modulo TEXT,
    campo TEXT,
    formula TEXT,
    formatacao TEXT,
    amigavel TEXT,
    variacoes TEXT,
    naomostrar TEXT
);
CREATE TABLE IF NOT EXISTS FormatacaoCondicional (
    empresa TEXT,
    modulo TEXT,
    campo TEXT,
    condicao TEXT,
    valor1 TEXT,
    valor2 TEXT,
    celula TEXT,
    totalcelula TEXT,
    totalgeral TEXT,
    todalinha TEXT,
    backcolor TEXT,
    forecolor TEXT,
    fontsize TEXT,
    fontname TEXT
);
