/*
 * Builds a fixed library of checklist templates as JSON elements from compact strings held in a
 * static array. Items walks the Models array in order, splits each entry's question string on '|',
 * turns every segment into an anonymous question object through Question, and serializes the whole
 * template with System.Text.Json. Question reads each segment's first character to pick the
 * question type and strip that character, falling back to a yes/no question when the character is
 * not a recognized type marker. Nothing is cached, so every enumeration of Items parses and
 * serializes every entry again.
 */
using System.Text.Json;

namespace TelleNo.Architecture.Web.Controllers;

// v2 da biblioteca global do My Check.
internal static class MyCheckGlobalTemplateLibraryV2
{
    /// <summary>
    /// Lazy iterator: no template is parsed or serialized until the caller enumerates. Each new
    /// enumeration repeats the work and yields new JsonElement values. Templates come out one
    /// element per Models entry, in array order, with no filtering. The elements carry the key only
    /// as a JSON property, so there is no lookup by key here.
    /// </summary>
    internal static IEnumerable<JsonElement> Items()
    {
        // Models is a static readonly array filled by its initializer before the class is first
        // used, so it is complete by the time this loop runs.
        foreach (var model in Models)
        {
            // Splitting with RemoveEmptyEntries drops the empty pieces that a doubled or trailing
            // '|' would leave. It therefore guarantees that every segment reaching Question has at
            // least one character, so the source[0] reads there cannot go out of range.
            // Whitespace-only segments are not dropped. The Select overload used here passes each
            // segment together with its zero-based position. ToArray builds all questions first,
            // and they serialize as a JSON array in segment order. Example: the first hospital
            // entry yields eleven questions.
            var questions = model.Questions.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(Question).ToArray();
            // The anonymous object's member names (key, category, tags, name, description,
            // questions) become the JSON property names exactly, because no naming policy is
            // given. Tags are split on ',' without trimming and without dropping empty entries, so
            // an empty Tags string would give one empty tag. The questions are nested objects and
            // serialize by their runtime type.
            yield return JsonSerializer.SerializeToElement(new { key = model.Key, category = model.Category, tags = model.Tags.Split(','), name = model.Name, description = model.Description, questions });
        }
    }

    /// <summary>
    /// Maps one question segment to an anonymous object whose shape depends on the first character.
    /// That character is checked against '$', '#', '@' and '?' in turn, and each of these returns
    /// its own object. Anything else, including '!', falls through to the yes/no object at the end.
    /// The required value in each returned object is fixed per type rather than taken from the
    /// local flag below.
    /// </summary>
    private static object Question(string source, int index)
    {
        // True when the first character is one of the five marker characters. Despite its name, it
        // only decides whether that character is dropped from the text, not the required property
        // that is written out. Any other first character, such as a letter, stays part of the
        // question text.
        var required = source[0] is '!' or '#' or '$' or '?' or '@';
        // The range slice removes exactly one character, so a segment that is only a marker, such
        // as "#", gives an empty label rather than an error. Example: "#Quantidade produzida no
        // turno" becomes "Quantidade produzida no turno", while an unprefixed segment is kept
        // whole.
        var baseText = required ? source[1..] : source;
        // Every branch tests source[0], the original first character, not baseText. A label whose
        // remaining text happens to start with a marker character after stripping is therefore not
        // reinterpreted.
        if (source[0] == '$')
        {
            // Splitting into at most two parts cuts only at the first "::", and any later "::"
            // stays inside the options text. Example: "Situação da sala::Liberada,Liberada com
            // ressalva,Bloqueada" gives the label "Situação da sala" and the options string
            // "Liberada,Liberada com ressalva,Bloqueada".
            var parts = baseText.Split("::", 2);
            // Options are split on ',' with no trimming and with empty entries kept. The example
            // above gives three options, and "a,,b" would give an empty middle option. Without a
            // "::" the label is the whole text and options is an empty array, which still
            // serializes as []. Single-choice and number questions are written as required, while
            // photo and long-text ones are not.
            return new { label = parts[0], type = "single_choice", required = true, options = parts.Length > 1 ? parts[1].Split(',') : Array.Empty<string>() };
        }
        // Number questions carry only label, type and required. No range, unit or alert rule is
        // written for them.
        if (source[0] == '#') return new { label = baseText, type = "number", required = true };
        // Photo questions are written as optional, always with ocr false and the fixed cap value.
        // These two properties appear only on this type, so the serialized question objects do not
        // all share one set of properties.
        if (source[0] == '@') return new { label = baseText, type = "photo", required = false, ocr = false, cap = "CameraOrGallery" };
        // Long-text questions are written as optional and, like number questions, have no options
        // or rule fields.
        if (source[0] == '?') return new { label = baseText, type = "long_text", required = false };
        // This line sets the safe answer; any other answer raises the alert. For a '!' question such as "Há
        // material estranho...?", the answer "Sim" is the bad one; for an unprefixed question,
        // "Não" is. Reversing this swaps which answer flags a problem.
        var ok = source[0] == '!' ? "Não" : "Sim";
        // Every yes/no question is required and has the equals rule on the safe answer, with
        // vis always false. The property names (label, type, required, options, ruleOperator,
        // expectedValue) are the ones the seeder and CloneTemplate read, so renaming a member changes the output.
        return new { label = baseText, type = "yesno", required = true, ruleOperator = "equals", expectedValue = ok, vis = false };
    }

    /// <summary>
    /// Each entry is key, category, comma-separated tags, title, description and a question string.
    /// In the question string, segments are separated by '|', and a leading character picks the
    /// type: none means a yes/no where "Não" alerts, '!' a yes/no where "Sim" alerts, '#' a number,
    /// '$' a single choice written as "text::opt1,opt2", '@' a photo and '?' long text. The
    /// question text is used as the question's key, so two equal texts in one template would give
    /// the same key. The text must therefore not contain '|', and a choice's options must not
    /// contain ','.
    /// </summary>
    private static readonly Model[] Models =
    {
        new("hospital-centro-cirurgico","Hospitais e Clínicas","hospital,cirurgia,segurança","Preparação operacional de sala cirúrgica","Roteiro configurável de preparação da sala, equipe, materiais e rastreabilidade.","Identificação da sala e do procedimento foi conferida?|Equipe prevista está presente e identificada?|Equipamentos essenciais passaram no teste funcional?|Materiais esterilizados estão íntegros e válidos?|Medicamentos e soluções estão identificados?|Contagem inicial de materiais foi registrada?|Plano para alergias e riscos conhecidos está disponível?|!Há material estranho ou superfície sem higienização?|$Situação da sala::Liberada,Liberada com ressalva,Bloqueada|@Foto do painel de preparação da sala|?Registre ressalvas e providências antes do início"),
        new("hospital-pronto-atendimento","Hospitais e Clínicas","hospital,pronto atendimento,turno","Abertura de turno no pronto atendimento","Verifica recursos, fluxos e condições operacionais sem afirmar conformidade regulatória automática.","Escala e postos críticos estão cobertos?|Carrinho de emergência foi conferido pela equipe?|Oxigênio e aspiração estão disponíveis?|Monitores e desfibrilador passaram no autoteste?|Materiais de identificação do paciente estão disponíveis?|Fluxo de classificação de risco está operacional?|Área de espera está limpa e sinalizada?|!Há medicamento ou material vencido na área?|#Quantidade de leitos operacionais no início do turno|@Foto do quadro operacional sem dados de pacientes|?Descreva indisponibilidades e contingências ativadas"),
        new("hospital-farmacia-setorial","Hospitais e Clínicas","hospital,farmácia,rastreabilidade","Conferência operacional de farmácia setorial","Controla recebimento, armazenamento e dispensação com validação humana.","Acesso ao estoque está controlado?|Temperatura do ambiente foi registrada?|Produtos termolábeis permanecem na faixa definida?|Medicamentos estão separados por identificação e lote?|Validades foram verificadas por FEFO?|Itens de controle especial possuem registro rastreável?|Devoluções estão segregadas do estoque disponível?|!Há embalagem violada ou produto sem identificação?|$Resultado da conferência::Aprovado,Ressalva,Bloqueado|@Foto da condição física sem dados sensíveis|?Informe lotes ou condições que exigem tratamento"),
        new("restaurant-opening","Restaurantes e Cozinhas Profissionais","restaurante,abertura,BPF","Abertura de cozinha profissional","Confere higiene, equipamentos, insumos e liberação operacional antes do serviço.","Equipe iniciou com uniforme e higiene adequados?|Bancadas e utensílios estão higienizados?|Pias possuem sabonete e papel disponíveis?|Câmaras e refrigeradores estão na faixa definida?|Ingredientes abertos estão identificados e datados?|Equipamentos de cocção passaram no teste?|Lixeiras estão limpas, fechadas e posicionadas?|!Há indício de praga ou contaminação cruzada?|$Decisão de abertura::Liberada,Ressalva,Bloqueada|@Foto panorâmica da cozinha antes do serviço|?Registre a correção feita antes da abertura"),
        new("restaurant-receiving","Restaurantes e Cozinhas Profissionais","restaurante,recebimento,temperatura","Recebimento de alimentos e insumos","Registra fornecedor, integridade, temperatura e decisão de recebimento.","Fornecedor e pedido correspondem à entrega?|Veículo de entrega está limpo e sem odores?|Embalagens estão íntegras e identificadas?|Lotes e validades são aceitáveis para o uso planejado?|Produtos crus estão separados dos prontos para consumo?|Congelados não apresentam sinais de descongelamento?|Instrumento de medição está identificado e válido?|#Temperatura medida do item crítico|$Decisão do recebimento::Aceito,Aceito com ressalva,Recusado|@Foto do item ou lote com desvio|?Descreva a ressalva, devolução ou ação adotada"),
        new("restaurant-closing","Restaurantes e Cozinhas Profissionais","restaurante,fechamento,higienização","Fechamento e higienização da cozinha","Confere descarte, armazenamento, limpeza e desligamento ao fim do turno.","Sobras foram identificadas, datadas e armazenadas corretamente?|Alimentos impróprios foram segregados e descartados?|Equipamentos removíveis foram desmontados e higienizados?|Pisos, ralos e superfícies foram limpos?|Produtos químicos ficaram identificados e separados?|Gás, calor e equipamentos foram desligados conforme rotina?|Câmaras ficaram fechadas e com temperatura registrada?|!Há resíduo, vazamento ou fonte de atração de pragas?|$Situação do fechamento::Concluído,Pendente,Bloqueio técnico|@Foto final da área higienizada|?Liste pendências transferidas ao próximo turno"),
        new("warehouse-inbound","Armazéns e Centros de Distribuição","CD,recebimento,doca","Recebimento em centro de distribuição","Valida agendamento, doca, carga, documentos e endereçamento inicial.","Veículo corresponde ao agendamento e à doca?|Área de descarga está isolada e segura?|Lacre recebido confere com a documentação?|Volumes e quantidades foram conferidos?|Embalagens estão íntegras e sem umidade?|Lotes e validades foram capturados quando aplicável?|Avarias foram segregadas e identificadas?|!Há divergência sem registro de ocorrência?|$Destino da carga::Estoque,Quarentena,Devolução,Cross-docking|@Foto da carga e do lacre no recebimento|?Registre divergências e responsáveis comunicados"),
        new("warehouse-picking","Armazéns e Centros de Distribuição","CD,separação,picking","Auditoria de separação de pedidos","Confere endereço, produto, lote, quantidade e fechamento da separação.","Pedido e onda de separação estão identificados?|Endereço visitado corresponde ao item solicitado?|Código e descrição do produto conferem?|Lote e validade atendem à regra de expedição?|Quantidade separada confere com o pedido?|Unidades estão íntegras e limpas?|Substituições possuem autorização registrada?|!Há item misturado ou sem rastreabilidade no volume?|$Resultado da auditoria::Aprovado,Reprocessar,Bloqueado|@Foto do volume antes do fechamento|?Informe divergência, correção e novo conferente"),
        new("warehouse-inventory","Armazéns e Centros de Distribuição","CD,inventário,estoque","Contagem cíclica de estoque","Registra preparação, contagem física, divergências e liberação do endereço.","Endereço foi bloqueado para movimentações durante a contagem?|Produto e unidade de medida foram confirmados?|Primeira contagem foi feita sem consultar saldo sistêmico?|Lotes e validades foram contados separadamente?|Materiais avariados estão segregados?|Segunda contagem foi realizada quando houve divergência?|Ajuste possui justificativa e autorização rastreável?|#Quantidade física apurada|#Quantidade sistêmica antes do ajuste|@Foto do endereço após a organização|?Descreva a causa provável e a ação preventiva"),
        new("office-opening","Escritórios e Serviços","escritório,abertura,infraestrutura","Abertura diária de escritório","Verifica acesso, ambiente, recursos e continuidade dos serviços no início do expediente.","Acesso principal e recepção estão operacionais?|Rotas de circulação estão livres?|Iluminação e climatização funcionam nos ambientes ocupados?|Internet e telefonia estão disponíveis?|Salas reservadas estão preparadas?|Impressoras e recursos compartilhados estão disponíveis?|Documentos confidenciais ficaram armazenados corretamente?|!Há cabo exposto, vazamento ou condição insegura?|$Situação de abertura::Normal,Operação com contingência,Área indisponível|@Foto apenas da condição predial que exige atenção|?Registre chamados abertos e impacto esperado"),
        new("office-data-privacy","Escritórios e Serviços","escritório,privacidade,documentos","Ronda de privacidade e mesa limpa","Verifica exposição de informações, descarte e controle de acesso físico.","Papéis confidenciais estão guardados fora de uso?|Telas desacompanhadas estão bloqueadas?|Impressões foram retiradas dos equipamentos?|Armários e arquivos restritos permanecem fechados?|Lixeiras comuns estão sem documentos sensíveis?|Visitantes estão identificados e acompanhados?|Quadros e salas não expõem dados após reuniões?|!Há credencial, senha ou token visível no ambiente?|$Tratamento do achado::Corrigido na hora,Chamado aberto,Escalado|@Foto somente quando não expuser informação sensível|?Descreva o achado sem copiar dados pessoais"),
        new("office-meeting-service","Escritórios e Serviços","serviços,reunião,atendimento","Preparação de reunião ou atendimento","Garante agenda, sala, recursos, acessibilidade e encerramento rastreável.","Agenda, participantes e objetivo foram confirmados?|Sala ou canal virtual está reservado?|Áudio, vídeo e compartilhamento foram testados?|Materiais necessários estão disponíveis?|Necessidades de acessibilidade foram consideradas?|Dados apresentados respeitam o público autorizado?|Responsável por decisões e atas foi definido?|!Há conflito de agenda ou indisponibilidade sem aviso?|$Situação do atendimento::Pronto,Contingência,Reagendar|#Quantidade de participantes previstos|?Registre decisões, pendências e responsáveis"),
        new("industry-changeover","Indústria e Produção","indústria,troca,setup","Troca de produto e limpeza de linha","Controla encerramento do lote anterior, limpeza, materiais e liberação da nova ordem.","Ordem anterior foi encerrada e reconciliada?|Materiais e rótulos anteriores foram removidos?|Linha e utensílios foram limpos conforme instrução?|Novo ferramental está identificado e íntegro?|Matéria-prima corresponde à nova ordem?|Parâmetros da receita foram carregados e conferidos?|Primeira unidade foi inspecionada antes da sequência?|!Há risco de mistura ou item da campanha anterior?|$Liberação da troca::Aprovada,Ajuste necessário,Bloqueada|@Foto da linha limpa antes do novo material|?Registre ajustes realizados no setup"),
        new("industry-shift-handover","Indústria e Produção","indústria,turno,passagem","Passagem de turno da produção","Formaliza produção, perdas, condições de máquina e pendências entre equipes.","Produção realizada foi registrada por ordem?|Perdas e refugos foram quantificados e justificados?|Paradas foram classificadas no apontamento?|Máquinas ficaram em condição segura e conhecida?|Ferramentas e materiais estão organizados?|Qualidade dos lotes em processo está identificada?|Manutenções ou bloqueios foram comunicados?|!Há produto sem identificação ou decisão pendente?|#Quantidade produzida no turno|$Condição para o próximo turno::Normal,Atenção,Parada necessária|?Descreva pendências, prioridades e responsáveis"),
        new("retail-cash-closing","Supermercados e Varejo","varejo,caixa,fechamento","Fechamento operacional de caixas","Confere encerramento, diferenças, documentos e segurança dos postos de caixa.","Todos os operadores encerraram seus terminais?|Sangrias e retiradas possuem comprovante?|Valores foram conferidos por operador autorizado?|Diferenças estão registradas com justificativa?|Cupons cancelados e estornos possuem autorização?|Documentos ficaram organizados para auditoria?|Equipamentos foram desligados ou protegidos conforme rotina?|!Há valor ou credencial deixado no posto desocupado?|#Valor total das diferenças apuradas|$Situação do fechamento::Concluído,Com divergência,Bloqueado|?Registre ocorrências e encaminhamentos"),
        new("retail-fresh-department","Supermercados e Varejo","varejo,perecíveis,temperatura","Ronda de setores perecíveis","Avalia exposição, temperatura, validade e higiene em setores refrigerados.","Temperaturas dos expositores foram registradas?|Produtos estão dentro da validade e seguem FEFO?|Embalagens permanecem íntegras e sem vazamento?|Produtos crus e prontos estão separados?|Etiquetas de fracionamento estão completas?|Balcões, utensílios e pegadores estão limpos?|Itens impróprios foram retirados da venda?|!Há acúmulo de líquido ou sinal de descongelamento?|$Setor principal::Açougue,Frios,Laticínios,Hortifrúti,Pescados|@Foto do desvio identificado|?Descreva descarte, ajuste ou manutenção solicitada"),
        new("bakery-fermentation","Panificação e Alimentos","panificação,fermentação,processo","Controle de fermentação e forneamento","Registra parâmetros críticos do processo e decisão do lote.","Receita e ordem do lote estão identificadas?|Ingredientes foram pesados e conferidos?|Massa atingiu o ponto previsto antes da fermentação?|Câmara de fermentação foi verificada antes do uso?|Tempo de fermentação foi registrado?|Forno estava estabilizado antes da carga?|Tempo e temperatura de forneamento foram registrados?|!Há mistura de lotes ou produto sem identificação?|#Temperatura registrada no centro do processo|@Foto do padrão final do lote|?Registre ajustes e decisão sobre o lote"),
        new("bakery-allergen-change","Panificação e Alimentos","panificação,alérgenos,limpeza","Troca de produção com controle de alergênicos","Controla materiais, limpeza e identificação durante mudança de formulação.","Formulação e alergênicos do próximo produto foram conferidos?|Ingredientes do lote anterior foram removidos da área?|Utensílios dedicados estão identificados?|Limpeza entre produtos foi executada e registrada?|Embalagens e rótulos correspondem à nova formulação?|Equipe recebeu orientação sobre a troca?|Primeiras unidades foram segregadas para conferência?|!Há ingrediente aberto sem identificação de alergênico?|$Decisão de liberação::Liberado,Nova limpeza necessária,Bloqueado|@Foto da identificação dos utensílios e ingredientes|?Descreva qualquer risco de contato cruzado"),
        new("logistics-return-vehicle","Logística e Frota","frota,retorno,avaria","Retorno de veículo e encerramento de rota","Registra quilometragem, ocorrências, devoluções e condição para próxima rota.","Quilometragem de retorno foi registrada?|Combustível ou carga de bateria foi informado?|Comprovantes de entrega foram devolvidos?|Mercadorias retornadas estão identificadas?|Avarias de carga possuem ocorrência?|Veículo está sem dano novo aparente?|Cabine e compartimento de carga estão limpos?|!Há alerta de painel ou falha não comunicada?|#Quantidade de entregas não realizadas|@Foto de avaria no veículo ou carga|?Registre manutenção, devoluções e pendências da rota"),
        new("ssma-hot-work","Segurança do Trabalho / SSMA","SSMA,trabalho a quente,permissão","Liberação de trabalho a quente","Roteiro prévio para solda, corte e atividades com fonte de ignição.","Permissão de trabalho está emitida e vigente?|Riscos e controles foram discutidos com a equipe?|Materiais combustíveis foram removidos ou protegidos?|Extintor adequado está disponível no ponto?|Área inferior e adjacente está isolada?|Ventilação é adequada à atividade?|Vigia de incêndio foi designado quando necessário?|!Há vazamento, atmosfera suspeita ou condição impeditiva?|$Decisão da liberação::Liberado,Aguardar correção,Proibido iniciar|@Foto do isolamento e recursos de emergência|?Registre condicionantes e horário da liberação"),
        new("quality-capa-verification","Qualidade","qualidade,CAPA,eficácia","Verificação de eficácia de ação corretiva","Confere implementação, evidências, recorrência e decisão sobre ação corretiva.","Causa raiz aprovada está vinculada à ação?|Todas as tarefas previstas foram concluídas?|Evidências de implementação são rastreáveis?|Pessoas afetadas receberam comunicação ou treinamento?|Indicador definido para eficácia possui medição posterior?|A condição não conforme deixou de ocorrer no período avaliado?|Mudanças documentais foram incorporadas à versão vigente?|!Há efeito colateral ou novo risco após a mudança?|$Decisão de eficácia::Eficaz,Parcialmente eficaz,Ineficaz|@Foto ou evidência visual do controle implantado|?Justifique a decisão e os próximos passos")
    };
    /// <summary>
    /// Positional record whose constructor takes six strings in the same order as the arguments of
    /// each entry in Models. Because every parameter is a string, swapping two arguments in an
    /// entry still compiles and shows up only as wrong JSON values, for example the tags text
    /// landing in the name field. Items reads its properties to build each template.
    /// </summary>
    private sealed record Model(string Key,string Category,string Tags,string Name,string Description,string Questions);
}
