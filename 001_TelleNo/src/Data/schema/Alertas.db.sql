CREATE TABLE IF NOT EXISTS FontesDadosAgentes (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Empresa TEXT NOT NULL,
    Projeto TEXT,
    Nome TEXT NOT NULL,
    Descricao TEXT,
    Conexao TEXT NOT NULL,
    Query TEXT NOT NULL,
    CamposJson TEXT,
    Ativo TEXT,
    CriadoPor TEXT,
    CriadoEm TEXT,
    AtualizadoEm TEXT,
    UsuariosAutorizados TEXT,
    SegmentosAutorizados TEXT,
    BloquearPerguntaLivre INTEGER DEFAULT 0,
    BloquearCriarAgente INTEGER DEFAULT 0,
    DicionarioJson TEXT
);
CREATE TABLE IF NOT EXISTS PermissoesAssistente (
    Empresa TEXT NOT NULL,
    SujeitoTipo TEXT NOT NULL,
    Sujeito TEXT NOT NULL,
    RecursoTipo TEXT NOT NULL,
    RecursoId TEXT NOT NULL,
    PodeUsar INTEGER DEFAULT 0,
    PerguntaLivre INTEGER DEFAULT 0,
    CriarAgente INTEGER DEFAULT 0,
    PRIMARY KEY (Empresa, SujeitoTipo, Sujeito, RecursoTipo, RecursoId)
);
