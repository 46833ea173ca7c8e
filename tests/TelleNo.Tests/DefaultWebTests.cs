using System.Net;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>The DefaultWeb screen: the DefaultWebController pieces.</summary>
[Collection("app")]
public class DefaultWebTests
{
    readonly AppFactory factory;
    public DefaultWebTests(AppFactory factory) => this.factory = factory;

    /// <summary>A browser with a logged-in context, made the way the program makes one.</summary>
    HttpClient Session(string empresa = "EMPDW", string login = "adm", string modulo = "BIDW", string dashboardid = "", string tipochaveia = "", string adm = "sim", string chaveia = "") =>
        TestSupport.Session(factory, ("login", login), ("adm", adm), ("lempresa", empresa), ("modulo", modulo), ("dashboardid", dashboardid), ("tipochaveia", tipochaveia), ("chaveia", chaveia));

    static async Task<string> Post(HttpClient c, string action, object body)
    {
        var r = await c.PostAsJsonAsync("/DefaultWeb/" + action, body);
        string text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, action + " → " + (int)r.StatusCode + " " + text);
        return text;
    }

    static async Task<JsonElement> PostJson(HttpClient c, string action, object body)
        => JsonDocument.Parse(await Post(c, action, body)).RootElement;

    /// <summary>The company's project folder (mpath + /intranet/ + module).</summary>
    static string Projeto(string empresa = "EMPDW", string modulo = "BIDW")
    {
        string dir = Path.Combine(AppFactory.WorkDir, empresa, "intranet", modulo);
        Directory.CreateDirectory(Path.Combine(dir, "DashboardWeb"));
        return dir;
    }

    /// <summary>A document of the accounting centre, uploaded to a new company and the month given; its id.</summary>
    static async Task<string> Documento(HttpClient c, string nome, byte[] conteudo, string mes)
    {
        string empresa = (await PostJson(c, "CriarEmpresaCentralContabil", new { Nome = Name("Loja ") })).GetProperty("id").GetString();
        var envio = new MultipartFormDataContent { { new ByteArrayContent(conteudo), "file", nome }, { new StringContent(empresa), "empresaPastaId" }, { new StringContent(mes), "mesAnoPasta" } };
        return JsonDocument.Parse(await (await c.PostAsync("/DefaultWeb/Upload", envio)).Content.ReadAsStringAsync()).RootElement.GetProperty("analysisId").GetString();
    }

    // The screen's session checks and its refresh/rotation times.
    [Fact]
    public async Task Session_check_and_refresh_time_are_saved_and_read_back()
    {
        var c = Session();
        Assert.True((await PostJson(c, "verifica_sessao", new { })).GetProperty("value").GetBoolean());
        Projeto();
        string path = Path.Combine(AppFactory.WorkDir, "EMPDW");
        await Post(c, "SalvaTempoAtualizacaoERodizio", new { path, projeto = "BIDW", usuario = "adm", tempoAtualizacao = "45", tempoRodizio = "90" });
        Assert.Equal("45", await Post(c, "ObtenhaTempoAtualizacao", new { path, projeto = "BIDW", usuario = "adm" }));
        // A project ".." names the company folder itself, outside its intranet folder: refused, nothing written.
        var fora = await c.PostAsJsonAsync("/DefaultWeb/SalvaTempoAtualizacaoERodizio", new { path, projeto = "..", usuario = "adm", tempoAtualizacao = "45", tempoRodizio = "90" });
        Assert.False(fora.IsSuccessStatusCode);
        Assert.False(File.Exists(Path.Combine(path, "configtimer.ini")));
    }

    // The accounting centre's companies and months.
    [Fact]
    public async Task Accounting_centre_company_and_month_are_created_and_listed()
    {
        var c = Session();
        var empresa = await PostJson(c, "CriarEmpresaCentralContabil", new { Nome = "Padaria Central" });
        await Post(c, "CriarMesCentralContabil", new { MesAno = "2026-03" });
        var config = await GetJson(c, "/DefaultWeb/ConfiguracaoEmpresasCentralContabil");
        string text = config.ToString();
        Assert.Contains("Padaria Central", text);
        Assert.Contains("2026-03", text);
        await Post(c, "ExcluirEmpresaCentralContabil", new { Id = empresa.GetProperty("id").GetString() });
        Assert.DoesNotContain("Padaria Central", (await GetJson(c, "/DefaultWeb/ConfiguracaoEmpresasCentralContabil")).ToString());
    }

    const string DashboardXml = "<Dashboard><Title Text=\"Vendas\" /><DataSources /><Items /></Dashboard>";

    // A dashboard is duplicated (XML and formatting) and the copy deleted.
    [Fact]
    public async Task Dashboard_is_duplicated_and_the_copy_deleted()
    {
        string web = Path.Combine(Projeto(), "DashboardWeb");
        File.WriteAllText(Path.Combine(web, "dashboard7.xml"), DashboardXml);
        var c = Session(dashboardid: "dashboard7");
        var dup = await PostJson(c, "DuplicarDashboard", new { });
        Assert.True(dup.GetProperty("success").GetBoolean(), dup.ToString());
        string copia = dup.GetProperty("dash").GetString();
        Assert.Equal(DashboardXml, File.ReadAllText(Path.Combine(web, copia + ".xml")));
        var del = await PostJson(c, "DeletarDashboard", new { dashboardId = copia });
        Assert.True(del.GetProperty("value").GetBoolean(), del.ToString());
        Assert.False(File.Exists(Path.Combine(web, copia + ".xml")));
        Assert.True(File.Exists(Path.Combine(web, "dashboard7.xml")));
    }

    // A document is uploaded to a company and month, listed and deleted; a file
    // that only claims to be a PDF is refused.
    [Fact]
    public async Task Upload_is_listed_and_deleted_and_a_false_pdf_refused()
    {
        var c = Session();
        string empresa = (await PostJson(c, "CriarEmpresaCentralContabil", new { Nome = "Loja Upload" })).GetProperty("id").GetString();
        async Task<HttpResponseMessage> Enviar(byte[] conteudo)
        {
            var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(conteudo), "file", "balanco 2025.pdf" },
                { new StringContent("BALANÇO"), "tipoDocumento" },
                { new StringContent("2025"), "competencia" },
                { new StringContent(empresa), "empresaPastaId" },
                { new StringContent("2026-01"), "mesAnoPasta" }
            };
            return await c.PostAsync("/DefaultWeb/Upload", form);
        }
        Assert.Equal(HttpStatusCode.BadRequest, (await Enviar(System.Text.Encoding.ASCII.GetBytes("not a pdf"))).StatusCode);
        var ok = await Enviar(System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF"));
        Assert.True(ok.IsSuccessStatusCode, await ok.Content.ReadAsStringAsync());
        string id = JsonDocument.Parse(await ok.Content.ReadAsStringAsync()).RootElement.GetProperty("analysisId").GetString();
        Assert.Contains("balanco 2025.pdf", (await GetJson(c, "/DefaultWeb/ListarUploads")).ToString());
        await Post(c, "ExcluirUpload", new { DocId = id });
        Assert.DoesNotContain(id, (await GetJson(c, "/DefaultWeb/ListarUploads")).ToString());
    }

    // A component agent is saved, listed, switched off and deleted.
    [Fact]
    public async Task Component_agent_is_saved_listed_toggled_and_deleted()
    {
        var c = Session();
        var alvo = new { Projeto = "BIDW", Dashboard = "dashboard7", ComponenteId = "gridVendas" };
        var salvo = await PostJson(c, "SalvarAgente", new { alvo.Projeto, alvo.Dashboard, alvo.ComponenteId, ValorCampo1 = "Total", Operador = ">", ValorCampo2 = "1000", NotificacaoMensagem = "Meta batida" });
        Assert.True(salvo.GetProperty("ok").GetBoolean(), salvo.ToString());
        long id = salvo.GetProperty("id").GetInt64();
        var lista = await PostJson(c, "ListarAgentesComponente", alvo);
        Assert.Contains(lista.EnumerateArray(), a => a.GetProperty("Id").GetInt64() == id && a.GetProperty("NotificacaoMensagem").GetString() == "Meta batida");
        Assert.Equal(JsonValueKind.Null, (await PostJson(Session("OUTRA", "rui", adm: ""), "ObterAgente", new { Id = id })).ValueKind);
        var semLogin = TestSupport.Session(factory, ("lempresa", "EMPDW"));
        await Post(semLogin, "SalvarAgente", new { Id = id, Login = "adm", alvo.Projeto, alvo.Dashboard, alvo.ComponenteId, NotificacaoMensagem = "Outra" });
        await Post(semLogin, "ExcluirAgente", new { Id = id, Login = "adm" });
        Assert.Equal("Meta batida", (await PostJson(c, "ObterAgente", new { Id = id })).GetProperty("NotificacaoMensagem").GetString());
        await Post(c, "ToggleAtivoAgente", new { Id = id, Ativo = "false" });
        Assert.Equal("false", (await PostJson(c, "ObterAgente", new { Id = id })).GetProperty("Ativo").GetString());
        await Post(c, "ExcluirAgente", new { Id = id });
        Assert.DoesNotContain((await PostJson(c, "ListarAgentesComponente", alvo)).EnumerateArray(), a => a.GetProperty("Id").GetInt64() == id);
    }

    // An agent query switched off loses its job; switched on again it gets back its own schedule.
    [Fact]
    public async Task Agent_query_toggled_off_and_on_keeps_its_own_schedule()
    {
        var c = Session();
        long id = (await PostJson(c, "SalvarAgente", new { ComponenteId = "AGENTE_QUERY", IntervaloMinutos = "15", NotificacaoMensagem = "Agente" })).GetProperty("id").GetInt64();
        string jobId = "EMPDW_AGENTE_QUERY_" + id;
        RecurringJobDto Job() { using var con = JobStorage.Current.GetConnection(); return con.GetRecurringJobs().SingleOrDefault(j => j.Id == jobId); }
        Assert.Equal("*/15 * * * *", Job()?.Cron);
        await Post(c, "ToggleAtivoAgente", new { Id = id, Ativo = "false" });
        Assert.Null(Job());
        await Post(c, "ToggleAtivoAgente", new { Id = id, Ativo = "true" });
        Assert.Equal("*/15 * * * *", Job()?.Cron);
        Assert.Equal(nameof(NotificacoesMetasDashboardJob.ExecutarAgenteQueryAgendado), Job().Job.Method.Name);
        await Post(c, "ExcluirAgente", new { Id = id });
    }

    // A recording is saved as a WAV file before it goes to the transcription
    // provider (public hosts, left as they are); no audio or no known provider is answered
    // with status=false.
    [Fact]
    public async Task Audio_is_saved_and_refused_without_audio_or_provider()
    {
        var vazio = await PostJson(Session(), "SalvarAudio", new { audioname = "a", chunks = "" });
        Assert.False(vazio.GetProperty("status").GetBoolean());
        string temp = Path.Combine(AppFactory.WorkDir, "temp");
        int antes = Directory.Exists(temp) ? Directory.GetFiles(temp, "*_audio.wav").Length : 0;
        var semProvedor = await PostJson(Session(tipochaveia: "nenhum"), "SalvarAudio", new { audioname = "a", chunks = Convert.ToBase64String(new byte[] { 82, 73, 70, 70 }) });
        Assert.False(semProvedor.GetProperty("status").GetBoolean());
        Assert.Equal("Erro ao gerar audio!", semProvedor.GetProperty("result").GetString());
        Assert.Equal(antes + 1, Directory.GetFiles(temp, "*_audio.wav").Length);
    }

    static string PastaEmpresa => Path.Combine(AppFactory.WorkDir, "EMPDW");

    // A dashboard's data source is renamed (its settings file follows the name).
    [Fact]
    public async Task Data_source_is_renamed()
    {
        string pasta = Path.Combine(PastaEmpresa, "datasources", "BIDW");
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, "dashboard3_Vendas.ini"), "[x]\nquery = select 1");
        await Post(Session(), "RenomearDataSource", new { path = PastaEmpresa, dashboardIdSelected = "dashboard3", RenameDataSourceCurrentName = "Vendas", RenameDataSourceNewName = "Receitas" });
        Assert.False(File.Exists(Path.Combine(pasta, "dashboard3_Vendas.ini")));
        Assert.Contains("select 1", File.ReadAllText(Path.Combine(pasta, "dashboard3_Receitas.ini")));
    }

    // A dashboard's data source is deleted (its settings file goes).
    [Fact]
    public async Task Data_source_is_deleted()
    {
        string arquivo = Path.Combine(PastaEmpresa, "datasources", "BIDW", "dashboard3_Custos.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
        File.WriteAllText(arquivo, "[x]\nquery = select 2");
        await Post(Session(), "DeletarDataSource", new { dashboardIdSelected = "dashboard3", dataSourceIdSelected = "Custos" });
        Assert.False(File.Exists(arquivo));
    }

    // A component's prompt and its PDF are saved; deleting with the PDF removes
    // the PDF prompt and keeps the text, deleting without it removes the text; a name leaving
    // the prompts folder is refused.
    [Fact]
    public async Task Prompt_is_saved_and_deleted_and_path_escape_refused()
    {
        var c = Session();
        string pasta = Path.Combine(Projeto(), "prompts");
        var ok = await PostJson(c, "saveprompts", new { dashid = "dashboard3", itemname = "grid1", prompts = "Resuma as vendas", arquivopdf = "manual.pdf" });
        Assert.True(ok.GetProperty("status").GetBoolean());
        Assert.Contains("Resuma as vendas", File.ReadAllText(Path.Combine(pasta, "dashboard3_grid1.prompt")));
        Assert.Contains("manual.pdf", File.ReadAllText(Path.Combine(pasta, "dashboard3_grid1_arquivopdf.prompt")));
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/DefaultWeb/saveprompts", new { dashid = "../../..", itemname = "x", prompts = "y" })).StatusCode);
        await Post(c, "excluirprompts", new { dashid = "dashboard3", itemname = "grid1", arquivopdf = "manual.pdf" });
        Assert.False(File.Exists(Path.Combine(pasta, "dashboard3_grid1_arquivopdf.prompt")));
        Assert.True(File.Exists(Path.Combine(pasta, "dashboard3_grid1.prompt")));
        await Post(c, "excluirprompts", new { dashid = "dashboard3", itemname = "grid1" });
        Assert.False(File.Exists(Path.Combine(pasta, "dashboard3_grid1.prompt")));

        // Beside the component's prompt list, the user's history of questions lists the newest first, by the date each was saved with.
        string login = Name("h");
        File.WriteAllText(Path.Combine(pasta, "prompts_BIDW_dashboard3.txt"), "Resumo|grid1\n");
        new BaseController().set_sqlite("prompt_" + login + "_1", "Pergunta de 31/01", "2024-01-31 09:00:00");
        new BaseController().set_sqlite("prompt_" + login + "_2", "Pergunta de 01/02", "2024-02-01 09:00:00");
        var historico = await PostJson(Session(login: login), "loadprompts", new { dashid = "dashboard3", itemname = "grid1" });
        Assert.Matches(">Pergunta de 01/02<.*>Pergunta de 31/01<", historico.GetProperty("prompts").GetString());
    }

    // The order of the dashboards is saved and, with ordering on, a dashboard is
    // found by its place (1 = first).
    [Fact]
    public async Task Dashboard_order_is_saved_and_id_found_by_order()
    {
        string projeto = Projeto(modulo: "BIORD");
        File.WriteAllText(Path.Combine(projeto, "DashboardWeb", "dashboard21.xml"), DashboardXml);
        File.WriteAllText(Path.Combine(projeto, "DashboardWeb", "dashboard22.xml"), DashboardXml);
        var c = Session(modulo: "BIORD");
        async Task<string> PelaOrdem(int ordem) => await (await c.GetAsync("/DefaultWeb/ObtenhaDashboardIdPelaOrdem?path=" + Uri.EscapeDataString(PastaEmpresa) + "&ordem=" + ordem)).Content.ReadAsStringAsync();
        await Post(c, "SalvarOrdemDashboards", new { path = PastaEmpresa, dashboards = new[] { new { Id = "dashboard22" }, new { Id = "dashboard21" } } });
        string ordemIni = Path.Combine(projeto, "dashboard_ordem.ini");
        Assert.Contains("dashboard22 = 0", File.ReadAllText(ordemIni));
        File.AppendAllText(ordemIni, "ativar_ordenacao = true\n");
        Assert.Equal("dashboard22", await PelaOrdem(1));
        Assert.Equal("dashboard21", await PelaOrdem(2));
        Assert.Equal("dashboard22", await Post(c, "ProcesseTempoRodizio", new { pathd = PastaEmpresa, empresa = "EMPDW", modulo = "BIORD", login = "adm" }));
        // A folder outside the company's folder is neither listed nor read.
        string fora = Path.Combine(AppFactory.WorkDir, "..", "fora-ordem");
        Directory.CreateDirectory(Path.Combine(fora, "intranet", "BIORD", "DashboardWeb"));
        File.WriteAllText(Path.Combine(fora, "intranet", "BIORD", "DashboardWeb", "dashboard29.xml"), DashboardXml);
        Assert.Equal("", await (await c.GetAsync("/DefaultWeb/ObtenhaDashboardIdPelaOrdem?path=" + Uri.EscapeDataString(fora) + "&ordem=1")).Content.ReadAsStringAsync());
        Assert.Equal("Vendas", await Post(c, "ObtenhaDashboardIdPeloDashboardTitulo", new { path = fora, nome = "Vendas" }));
        Assert.Equal("", await Post(c, "ObtenhaDashboardId", new { path = fora, ordem = 1 }));
        Assert.Equal("", await Post(c, "ProcesseTempoRodizio", new { pathd = fora, empresa = "EMPDW", modulo = "BIORD", login = "adm" }));
    }

    // A first-load connection parameter is saved in the project's paramConexao.ini and read
    // back; a folder outside the company's folder gets no file.
    [Fact]
    public async Task First_load_parameter_is_saved_and_an_outside_folder_refused()
    {
        var c = Session();
        object Parametro(string path) => new { path, dashboard = "dashboard3", nomeParametro = "DataIni", valorCampo1 = "True" };
        await Post(c, "SalvarParametroConexaoString", Parametro(Projeto()));
        Assert.Equal("True", await Post(c, "ObtenhaParametroPadraoConexaoString", Parametro(Projeto())));
        string fora = Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, "..", "fora-parametro")).FullName;
        await Post(c, "SalvarParametroConexaoString", Parametro(fora));
        Assert.False(File.Exists(Path.Combine(fora, "paramConexao.ini")));
    }

    // A map component's position is saved, read back and removed; a folder outside the
    // company's folder is left as it was.
    [Fact]
    public async Task Map_position_is_saved_read_and_removed()
    {
        Projeto();
        var c = Session();
        var alvo = new { path = PastaEmpresa, dashboard = "dashboard3", componenteId = "mapa1" };
        await Post(c, "SalvarComponenteMapa", new { alvo.path, alvo.dashboard, alvo.componenteId, zoom = "7", lat = "-23.5", lng = "-46.6" });
        var mapa = await PostJson(c, "ObtenhaDadosMapaComponente", alvo);
        Assert.Equal("7", mapa.GetProperty("Zoom").GetString());
        Assert.Equal("-23.5", mapa.GetProperty("LatitudeCenter").GetString());
        await Post(c, "RemoverPosicaoComponenteMapa", alvo);
        Assert.Equal("", (await PostJson(c, "ObtenhaDadosMapaComponente", alvo)).GetProperty("Zoom").GetString());
        string fora = Path.Combine(AppFactory.WorkDir, "..", "fora-mapa"), foraIni = Path.Combine(fora, "intranet", "BIDW", "formatacao.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(foraIni));
        File.WriteAllText(foraIni, "[dashboard3_mapa1]\nzoom = 7\n");
        await Post(c, "RemoverPosicaoComponenteMapa", new { path = fora, alvo.dashboard, alvo.componenteId });
        await Post(c, "SalvarComponenteMapa", new { path = fora, alvo.dashboard, alvo.componenteId, zoom = "9" });
        Assert.Equal("[dashboard3_mapa1]\nzoom = 7\n", File.ReadAllText(foraIni));
    }

    // The gauge-scale colour setting is saved per component, and checking goals
    // of a dashboard without goal components answers an empty list.
    [Fact]
    public async Task Gauge_setting_is_saved_and_goals_checked()
    {
        string formatacao = Path.Combine(Projeto(), "formatacoes", "dashboard3");
        Directory.CreateDirectory(formatacao);
        var c = Session();
        await Post(c, "SalvarTipoAplicacaoConfiguracaoEscalaGauge", new { path = PastaEmpresa, projeto = "BIDW", dashboard = "dashboard3", componenteId = "gauge1", aplicarCorEscalaGaugeEm = "valor " });
        Assert.Contains("tipo-cor-escala-gauge-em = valor", File.ReadAllText(Path.Combine(formatacao, "gauge1.ini")));
        // A project ".." names the company folder itself, outside its intranet folder: refused, no ini made there.
        Assert.False((await c.PostAsJsonAsync("/DefaultWeb/SalvarTipoAplicacaoConfiguracaoEscalaGauge", new { path = PastaEmpresa, projeto = "..", dashboard = "dashboard3", componenteId = "gauge1", aplicarCorEscalaGaugeEm = "valor " })).IsSuccessStatusCode);
        Assert.False(File.Exists(Path.Combine(PastaEmpresa, "formatacao.ini")));
        // So is a component id leaving the dashboard's formatting folder: no ini is made in the project folder.
        Assert.False((await c.PostAsJsonAsync("/DefaultWeb/SalvarConfiguracaoEscalaGauge", new { path = PastaEmpresa, projeto = "BIDW", dashboard = "dashboard3", componenteId = "../../gauge1", valorEscalaInicialGauge = "0", valorEscalaFinalGauge = "50", corEscalaGauge = "red" })).IsSuccessStatusCode);
        Assert.False(File.Exists(Path.Combine(Projeto(), "gauge1.ini")));
        // Scale colours kept only in the module's formatacao.ini move into the component's ini.
        File.AppendAllText(Path.Combine(Projeto(), "formatacao.ini"), "\n[BIDW_dashboard3_gauge1]\ncor-escala-gauge = 0,50,red|50,100,green\n");
        await Post(c, "ObtenhaFormatacoesComponenteEscala", new { path = PastaEmpresa, dashboard = "dashboard3", componenteId = "gauge1" });
        Assert.Contains("cor-escala-gauge = 0,50,red|50,100,green", File.ReadAllText(Path.Combine(formatacao, "gauge1.ini")));
        // Their target moves with them when the gauge already has an ini of its own.
        File.WriteAllText(Path.Combine(formatacao, "gauge3.ini"), "[dashboard3_gauge3]\ntitle-font-color = red\n");
        File.AppendAllText(Path.Combine(Projeto(), "formatacao.ini"), "\n[BIDW_dashboard3_gauge3]\ncor-escala-gauge = 0,50,red|50,100,green\ntipo-cor-escala-gauge-em = valor\n");
        await Post(c, "ObtenhaFormatacoesComponenteEscala", new { path = PastaEmpresa, dashboard = "dashboard3", componenteId = "gauge3" });
        Assert.Contains("tipo-cor-escala-gauge-em = valor", File.ReadAllText(Path.Combine(formatacao, "gauge3.ini")));
        // A field name with a quote stays inside the HTML attribute of its popup setting.
        var campos = await PostJson(c, "ObtenhaFormatacoesComponente", new { dashboard = "dashboard3", componenteId = "gauge1", arrFields = new[] { "D'Avila" }, arrPivotRows = new string[0] });
        Assert.Contains("data-campo='D&#39;Avila'", campos.GetProperty("DadosConfiguracaoCamposPopupList")[0].GetProperty("amigavel").GetString());
        // A gauge with no ini of its own whose scale and its target are kept only in the module's formatacao.ini gets them, moved to its ini.
        File.AppendAllText(Path.Combine(Projeto(), "formatacao.ini"), "\n[BIDW_dashboard3_gauge2]\ncor-escala-gauge = 0,50,red|50,100,green\ntipo-cor-escala-gauge-em = valor\n");
        var gauge2 = await PostJson(c, "ObtenhaFormatacoesComponente", new { dashboard = "dashboard3", componenteId = "gauge2", arrFields = new string[0], arrPivotRows = new string[0] });
        Assert.Equal(2, gauge2.GetProperty("ConfiguracaoCorEscalaGaugelist").GetArrayLength());
        Assert.Contains("tipo-cor-escala-gauge-em = valor", File.ReadAllText(Path.Combine(formatacao, "gauge2.ini")));
        // A goal alert kept in the old comma form in the component's ini moves to the alerts table once.
        File.WriteAllText(Path.Combine(formatacao, "cardmeta1.ini"), "[cardmeta1]\nmeta-notificacao = Valor,>,,100,true,5511999990000,Meta batida\n");
        for (int i = 0; i < 2; i++)
            Assert.Equal(1, (await PostJson(c, "ObtenhaFormatacoesComponente", new { dashboard = "dashboard3", componenteId = "cardmeta1", arrFields = new string[0], arrPivotRows = new string[0] })).GetProperty("ConfiguracaoMetaNotificacaolist").GetArrayLength());
        var metas = await PostJson(c, "VerificarMetas", new { projeto = "BIDW", dashboard = "dashboard3" });
        Assert.True(metas.GetProperty("result").GetBoolean());
        Assert.Equal(0, metas.GetProperty("metas").GetArrayLength());
    }

    // A pivot's row widths and its grand-total text are read from the module's formatacao.ini.
    [Fact]
    public async Task Pivot_row_widths_and_total_text_are_read()
    {
        File.WriteAllText(Path.Combine(Projeto(modulo: "BIPIV"), "formatacao.ini"), "[dashboard1_pivot1_Cliente]\ntamanho-linha-pivot = 120\n[dashboard1_pivot1]\npivot-texto-total-geral = Total geral\n");
        var linhas = await PostJson(Session(modulo: "BIPIV"), "ObtenhaTamanhoLinhasPivot", new { path = PastaEmpresa, dashboard = "dashboard1", componenteId = "pivot1", nomeLinha = new[] { "Cliente" } });
        Assert.Equal("120", linhas[0].GetProperty("value").GetString());
        Assert.Equal("Total geral", linhas[1].GetProperty("value").GetString().Trim());
    }

    // The custom menu icons of a dashboard are saved (blank ones dropped) and
    // read back.
    [Fact]
    public async Task Custom_icons_are_saved_and_read_back()
    {
        Projeto();
        var c = Session();
        await Post(c, "SalvarIconesCustomizados", new { path = PastaEmpresa, dashboard = "dashboard3", icones = new Dictionary<string, string> { ["vendas"] = "<svg/>", ["vazio"] = " " } });
        var icones = await PostJson(c, "ObterIconesCustomizados", new { path = PastaEmpresa, dashboard = "dashboard3" });
        Assert.Equal("<svg/>", icones.GetProperty("vendas").GetString());
        Assert.False(icones.TryGetProperty("vazio", out _));
    }

    // The dashboard's background image is stored and named in its formatting,
    // and removing it clears the name.
    [Fact]
    public async Task Background_image_is_saved_and_removed()
    {
        string projeto = Projeto();
        Fresh("wwwroot", "images");
        var c = Session();
        await Post(c, "SalveImagemFundoDashboard", new { path = PastaEmpresa, dashboard = "dashboard3", fileBase64 = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 137, 80, 78, 71 }) });
        string linha = File.ReadAllLines(Path.Combine(projeto, "formatacao.ini")).First(l => l.StartsWith("dashboard-image-background"));
        string imagem = linha.Split('=')[1].Trim();
        Assert.EndsWith(".png", imagem);
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(AppFactory.WorkDir, "wwwroot", "images", imagem)));
        await Post(c, "RemoverImagemFundoDashboard", new { path = PastaEmpresa, dashboard = "dashboard3" });
        Assert.Contains("dashboard-image-background = ", File.ReadAllLines(Path.Combine(projeto, "formatacao.ini")));
    }

    // A component's background image, a card's image and a map's GeoJSON are
    // stored on a fresh working folder and named in the component's formatting.
    [Fact]
    public async Task Component_images_are_saved_on_a_fresh_folder()
    {
        string ini = Path.Combine(Projeto(), "formatacoes", "dashboard3", "card1.ini");
        var c = Session();
        foreach (var (acao, chave) in new[] { ("SalveImagemFundoComponente", "componente-image-background"), ("SalveImagemCardComponente", "componente-card-image"), ("SalveGeoJsonMapaCalorComponente", "componente-mapa-geojson") })
        {
            string imagens = Fresh("wwwroot", "images");
            await Post(c, acao, new { path = PastaEmpresa, dashboard = "dashboard3", componenteId = "card1", fileBase64 = "data:image/png;base64,iVBORw==" });
            string nome = new BaseController().rread1(ini, "dashboard3_card1", chave).Trim();
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(imagens, nome)));
        }
    }

    // A component's information text is stored on its first save, with no prompt text sent.
    [Fact]
    public async Task Component_information_text_is_stored_on_first_save()
    {
        string memo = Path.Combine(Projeto(), "formatacoes", "dashboard3", "info1_info.memo");
        await Post(Session(), "SalvarComponenteFormatacao", new { path = PastaEmpresa, dashboard = "dashboard3", componenteId = "info1", textBotaoInformacaoComponente = "Vendas por loja" });
        Assert.Contains("Vendas por loja", File.ReadAllText(memo));
    }

    // The initial background image of a dashboard is stored with its settings,
    // and read back by the next start.
    [Fact]
    public async Task Initial_background_image_is_stored()
    {
        var c = Session(modulo: "BIBEL");
        var pedido = new { dashboard = "dashboard1", demoBeltaro = true };
        Assert.True((await PostJson(c, "InicializarImagemFundoBeltaro", pedido)).GetProperty("modifiedInInitializ").GetBoolean());
        var lido = await PostJson(c, "InicializarImagemFundoBeltaro", pedido);
        Assert.False(lido.GetProperty("modifiedInInitializ").GetBoolean());
        Assert.Equal("beltaro-fendatra-watermark.png", lido.GetProperty("dashboardImageBackground").GetString());
        Assert.Equal("true", lido.GetProperty("componentGlobalBackgroundBlur").GetString());
        Assert.Equal("true", lido.GetProperty("gerenalComponentOptions").GetString());
    }

    // The general formatting copied from one dashboard is pasted on another.
    [Fact]
    public async Task General_formatting_is_pasted_on_another_dashboard()
    {
        string ini = Path.Combine(Projeto(modulo: "BIFMT"), "formatacao.ini");
        File.WriteAllText(ini, "[dashboard1]\ncomponent-title-font-size-geral = 14\ncomponent-title-font-bold-geral = true\n");
        var c = Session(modulo: "BIFMT");
        await Post(c, "CopiarFormatacaoConfiguracaoComponenteDashboard", new { dashboard = "dashboard1" });
        Assert.Equal("", await Post(c, "ColarFormatacaoConfiguracaoComponenteDashboard", new { path = PastaEmpresa, dashboard = "dashboard2" }));
        var b = new BaseController();
        Assert.Equal("14", b.rread1(ini, "dashboard2", "component-title-font-size-geral").Trim());
        Assert.Equal("true", b.rread1(ini, "dashboard2", "component-title-font-bold-geral").Trim());
        Assert.Equal("padrao", b.rread1(ini, "dashboard1", "component-title-font-color-geral", "padrao"));
    }

    // A data source's SQL query and description are saved and read back, also
    // for an id with the "||" separator.
    [Fact]
    public async Task Data_source_query_is_saved_and_read_back()
    {
        var c = Session();
        var fonte = new { dashboardIdSelected = "dashboard3", dataSourceIdSelected = "Vendas" };
        await Post(c, "SalvarQuerySqlDatasource", new { fonte.dashboardIdSelected, fonte.dataSourceIdSelected, query = "select * from vendas", descritivo = "Vendas do mês" });
        string lida = await Post(c, "ObterQuerySqlDatasource", fonte);
        Assert.Contains("select * from vendas", lida);
        Assert.Contains("Vendas do mês", lida);
        var composta = new { dashboardIdSelected = "dashboard3", dataSourceIdSelected = "Vendas||Itens" };
        await Post(c, "SalvarQuerySqlDatasource", new { composta.dashboardIdSelected, composta.dataSourceIdSelected, query = "select * from itens", descritivo = "Itens" });
        Assert.Contains("select * from itens", await Post(c, "ObterQuerySqlDatasource", composta));
    }

    // The project is copied to the general backup and restored from it.
    [Fact]
    public async Task Project_is_copied_and_restored()
    {
        string projeto = Projeto(modulo: "BIBKP");
        File.WriteAllText(Path.Combine(projeto, "DashboardWeb", "dashboard1.xml"), DashboardXml);
        var c = Session(modulo: "BIBKP");
        Assert.True((await PostJson(c, "copiar", new { })).GetProperty("ok").GetBoolean());
        Assert.True(File.Exists(Path.Combine(AppFactory.WorkDir, "BackupGeral", "EMPDW", "intranet", "BIBKP", "DashboardWeb", "dashboard1.xml")));
        File.Delete(Path.Combine(projeto, "DashboardWeb", "dashboard1.xml"));
        Assert.True((await PostJson(c, "Restaurar", new { })).GetProperty("ok").GetBoolean());
        Assert.Equal(DashboardXml, File.ReadAllText(Path.Combine(projeto, "DashboardWeb", "dashboard1.xml")));
    }

    // Several projects of the session's company are exported in one zip.
    [Fact]
    public async Task Several_projects_are_exported_in_one_zip()
    {
        foreach (var modulo in new[] { "BIEXA", "BIEXB" })
            File.WriteAllText(Path.Combine(Projeto(modulo: modulo), "DashboardWeb", "dashboard1.xml"), DashboardXml);
        var r = await Session().PostAsync("/DefaultWeb/Exportar?tipoExp=todos&modulo1=BIEXA,BIEXB", null);
        Assert.True(r.IsSuccessStatusCode, (int)r.StatusCode + " " + await r.Content.ReadAsStringAsync());
        using var zip = new ZipArchive(await r.Content.ReadAsStreamAsync());
        Assert.Equal(new[] { "BIEXA.zip", "BIEXB.zip" }, zip.Entries.Select(e => e.FullName).Order());
    }

    // A project is duplicated (dashboards and registration); duplicating onto a
    // project that exists is refused.
    [Fact]
    public async Task Project_is_duplicated_and_an_existing_name_refused()
    {
        File.WriteAllText(Path.Combine(Projeto(modulo: "BIDUP"), "DashboardWeb", "dashboard1.xml"), DashboardXml);
        Exec("Aplicativos.db", "insert into aplicativos (empresa, modulo, amigavel) values ('EMPDW', 'BIDUP', 'Vendas')");
        var c = Session(modulo: "BIDUP");
        var feito = await PostJson(c, "Duplicar", new { projeto = "BIDUP2" });
        Assert.True(feito.GetProperty("ok").GetBoolean(), feito.ToString());
        Assert.Equal(DashboardXml, File.ReadAllText(Path.Combine(PastaEmpresa, "intranet", "BIDUP2", "DashboardWeb", "dashboard1.xml")));
        Assert.Equal("Vendas", Scalar("Aplicativos.db", "select amigavel from aplicativos where empresa='EMPDW' and modulo='BIDUP2'"));
        Assert.Equal("Projeto ja existe!", (await PostJson(c, "Duplicar", new { projeto = "BIDUP2" })).GetProperty("message").GetString());
        // A name ".." leads out of the company's intranet folder: refused, nothing copied there.
        Assert.False((await PostJson(c, "Duplicar", new { projeto = ".." })).GetProperty("ok").GetBoolean());
        Assert.False(Directory.Exists(Path.Combine(PastaEmpresa, "DashboardWeb")));
    }

    // The insight AI's instructions of a component are saved by an administrator
    // and read back; anyone else is refused.
    [Fact]
    public async Task Insight_instructions_are_saved_by_admin_only()
    {
        Projeto();
        var pedido = new { dashboardId = "dashboard3", itemName = "grid1", instrucoes = " Foque na margem. " };
        Assert.Equal(HttpStatusCode.Forbidden, (await Session(adm: "nao").PostAsJsonAsync("/DefaultWeb/SalvarInstrucoesInsightIA", pedido)).StatusCode);
        var c = Session();
        Assert.True((await PostJson(c, "SalvarInstrucoesInsightIA", pedido)).GetProperty("ok").GetBoolean());
        Assert.Equal("Foque na margem.", (await PostJson(c, "CarregarInstrucoesInsightIA", pedido)).GetProperty("instrucoes").GetString());
    }

    static byte[] Zip(params (string nome, string conteudo)[] entradas)
    {
        using var memoria = new MemoryStream();
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, true))
            foreach (var (nome, conteudo) in entradas)
                using (var w = new StreamWriter(zip.CreateEntry(nome).Open()))
                    w.Write(conteudo);
        return memoria.ToArray();
    }

    static MultipartFormDataContent Formulario(byte[] arquivo, string nome, params (string campo, string valor)[] campos)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(arquivo), "file", nome } };
        foreach (var (campo, valor) in campos) form.Add(new StringContent(valor), campo);
        return form;
    }

    // Import of a project and import of a dashboard package:
    // an exported project is imported and registered for the company, then a dashboard package
    // is imported into it; a package for a project the company lacks is refused.
    [Fact]
    public async Task Project_and_dashboard_package_are_imported()
    {
        var c = Session();
        var projeto = Zip(("mybi-export.json", "{\"projeto\":\"BIIMP\"}"), ("DashboardWeb/dashboard1.xml", DashboardXml));
        var r = await c.PostAsync("/DefaultWeb/Importar", Formulario(projeto, "Exportado_BIIMP.zip"));
        var importado = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
        Assert.True(importado.GetProperty("success").GetBoolean(), importado.ToString());
        Assert.Equal("Vendas", importado.GetProperty("listaDashboards")[0].GetProperty("text").GetString());
        string pasta = Path.Combine(PastaEmpresa, "intranet", "BIIMP", "DashboardWeb");
        Assert.True(File.Exists(Path.Combine(pasta, "dashboard1.xml")));

        var pacote = Zip(("DashboardWeb/dashboard9.xml", DashboardXml), ("Datasources/dashboard9_Vendas.ini", "[x]\nquery = select 9"));
        var recusado = JsonDocument.Parse(await (await c.PostAsync("/DefaultWeb/Importardash", Formulario(pacote, "abas.zip", ("projeto", "NAOEXISTE")))).Content.ReadAsStringAsync()).RootElement;
        Assert.False(recusado.GetProperty("valid").GetBoolean());
        var aceito = JsonDocument.Parse(await (await c.PostAsync("/DefaultWeb/Importardash", Formulario(pacote, "abas.zip", ("projeto", "BIIMP")))).Content.ReadAsStringAsync()).RootElement;
        Assert.True(aceito.GetProperty("valid").GetBoolean(), aceito.ToString());
        Assert.Equal(DashboardXml, File.ReadAllText(Path.Combine(pasta, "dashboard9.xml")));
        Assert.True(File.Exists(Path.Combine(PastaEmpresa, "datasources", "BIIMP", "dashboard9_Vendas.ini")));
    }

    // The AI dashboard creation offers no model without a configured key, and
    // counts the company's connections for an administrator only.
    [Fact]
    public async Task Ai_models_and_connection_count_follow_keys_and_admin()
    {
        var c = Session(empresa: "EMPIA");
        var modelos = await GetJson(c, "/DefaultWeb/ModelosNovoDashboardIA");
        Assert.Equal(0, modelos.GetProperty("options").GetArrayLength());
        Assert.Equal(0, (await GetJson(c, "/DefaultWeb/QuantidadeConexoesDashboardIA?dashboardId=dashboard1")).GetProperty("quantidadeConexoes").GetInt64());
        var conexao = new { nome = "ia_sqlite", tipo = "sqlite", usuario = "", servidor = Path.Combine(AppFactory.DataDir, "ia.db"), datasource = "", login = "", senha = "", cstring = "" };
        Assert.True((await c.PostAsJsonAsync("/Conexoes/btnSalvar", conexao)).IsSuccessStatusCode);
        Assert.Equal(1, (await GetJson(c, "/DefaultWeb/QuantidadeConexoesDashboardIA?dashboardId=dashboard1")).GetProperty("quantidadeConexoes").GetInt64());
        Assert.Equal(HttpStatusCode.Forbidden, (await Session(empresa: "EMPIA", login: "ana", adm: "nao").GetAsync("/DefaultWeb/QuantidadeConexoesDashboardIA")).StatusCode);
    }

    // The users of the company offered to the component agents (those with an
    // e-mail or WhatsApp).
    [Fact]
    public async Task Company_users_are_listed_for_the_agents()
    {
        Exec("User.db", "insert into usuarios (usuario, empresa, email, whatsapp) values ('bia', 'EMPUS', 'bia@local.test', ''), ('caio', 'EMPUS', '', '')");
        var usuarios = await PostJson(Session(empresa: "EMPUS"), "ListarUsuariosEmpresa", new { });
        var bia = Assert.Single(usuarios.EnumerateArray());
        Assert.Equal("bia", bia.GetProperty("nome").GetString());
        Assert.Equal("bia@local.test", bia.GetProperty("email").GetString());
    }

    // The fields of a dashboard's data source on a connection shared by all
    // users, for the AI dashboard.
    [Fact]
    public async Task Data_source_fields_come_from_a_shared_connection()
    {
        var c = Session(empresa: "EMPCD", modulo: "BICD");
        string db = Path.Combine(AppFactory.DataDir, Name("cd") + ".db");
        Exec(db, "create table vendas (regiao text, valor real)");
        Assert.True((await c.PostAsJsonAsync("/Conexoes/btnSalvar", new { nome = "cd_sqlite", tipo = "sqlite", usuario = "", servidor = db, datasource = "", login = "", senha = "", cstring = "" })).IsSuccessStatusCode);
        File.WriteAllText(Path.Combine(Projeto("EMPCD", "BICD"), "DashboardWeb", "dashboard1.xml"), """
            <Dashboard><Title Text="Vendas" /><DataSources><SqlDataSource Name="Vendas" ComponentName="ds1"><Connection Name="cd_sqlite" />
            <Query Type="CustomSqlQuery" Name="Q"><Sql>select regiao, valor from vendas</Sql></Query></SqlDataSource></DataSources><Items /></Dashboard>
            """);
        var campos = await PostJson(c, "ObterCamposDatasource", new { dashboardIdSelected = "dashboard1", dataSourceIdSelected = "Vendas" });
        Assert.Equal(["regiao", "valor"], campos.GetProperty("campos").EnumerateArray().Select(x => x.GetProperty("Nome").GetString()));

        // An Excel connection whose sheet holds a header and a single row gives its columns.
        var planilha = new NPOI.XSSF.UserModel.XSSFWorkbook();
        var aba = planilha.CreateSheet("Plan1");
        aba.CreateRow(0).CreateCell(0).SetCellValue("produto");
        aba.CreateRow(1).CreateCell(0).SetCellValue("Caneta");
        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, "EMPCD", "upload"));
        using (var f = File.Create(Path.Combine(AppFactory.WorkDir, "EMPCD", "upload", "cd.xlsx"))) planilha.Write(f);
        Assert.True((await c.PostAsJsonAsync("/Conexoes/btnSalvar", new { nome = "cd_excel", tipo = "excel", usuario = "", servidor = "cd.xlsx", datasource = "Plan1", login = "", senha = "", cstring = "" })).IsSuccessStatusCode);
        File.WriteAllText(Path.Combine(Projeto("EMPCD", "BICD"), "DashboardWeb", "dashboard2.xml"), """
            <Dashboard><Title Text="Excel" /><DataSources><ObjectDataSource Name="cd_excel" ComponentName="objectDataSource1" /></DataSources><Items /></Dashboard>
            """);
        campos = await PostJson(c, "ObterCamposDatasource", new { dashboardIdSelected = "dashboard2", dataSourceIdSelected = "cd_excel" });
        Assert.Equal(["produto"], campos.GetProperty("campos").EnumerateArray().Select(x => x.GetProperty("Nome").GetString()));

        // A text connection gives the columns of its uploaded file's header line.
        File.WriteAllText(Path.Combine(AppFactory.WorkDir, "EMPCD", "upload", "cd.txt"), "cliente;total\nAna;10\n");
        Assert.True((await c.PostAsJsonAsync("/Conexoes/btnSalvar", new { nome = "cd_txt", tipo = "txt", usuario = "", servidor = "cd.txt", datasource = "", login = "", senha = "", cstring = "", separador = ";", linhainicial = "1" })).IsSuccessStatusCode);
        File.WriteAllText(Path.Combine(Projeto("EMPCD", "BICD"), "DashboardWeb", "dashboard4.xml"), """
            <Dashboard><Title Text="Texto" /><DataSources><ObjectDataSource Name="cd_txt" ComponentName="objectDataSource1" /></DataSources><Items /></Dashboard>
            """);
        campos = await PostJson(c, "ObterCamposDatasource", new { dashboardIdSelected = "dashboard4", dataSourceIdSelected = "cd_txt" });
        Assert.Equal(["cliente", "total"], campos.GetProperty("campos").EnumerateArray().Select(x => x.GetProperty("Nome").GetString()));

        // A connection without its own string uses the company's web connection string and type.
        Exec("Empresas.db", "insert into empresas (empresa, empstringweb, emptipostring) values ('EMPCD', @s, 'sqlite')", ("@s", "Data Source=" + db));
        Assert.True((await c.PostAsJsonAsync("/Conexoes/btnSalvar", new { nome = "cd_web", tipo = "sqlite", usuario = "", servidor = Path.Combine(AppFactory.DataDir, Name("cdvazio") + ".db"), datasource = "", login = "", senha = "", cstring = "" })).IsSuccessStatusCode);
        File.WriteAllText(Path.Combine(Projeto("EMPCD", "BICD"), "DashboardWeb", "dashboard3.xml"), """
            <Dashboard><Title Text="Web" /><DataSources><SqlDataSource Name="Web" ComponentName="ds1"><Connection Name="cd_web" />
            <Query Type="CustomSqlQuery" Name="Q"><Sql>select regiao, valor from vendas</Sql></Query></SqlDataSource></DataSources><Items /></Dashboard>
            """);
        campos = await PostJson(c, "ObterCamposDatasource", new { dashboardIdSelected = "dashboard3", dataSourceIdSelected = "Web" });
        Assert.Equal(["regiao", "valor"], campos.GetProperty("campos").EnumerateArray().Select(x => x.GetProperty("Nome").GetString()));
    }

    // The accounting centre's AI options, and the analytic plan of a
    // presentation run on the rows it is given (one SQLite table "dados"); the listing query is
    // not capped, the others stop at 200 rows.
    [Fact]
    public async Task Presentation_plan_runs_on_its_rows()
    {
        Assert.Equal(0, (await GetJson(Session(), "/DefaultWeb/OpcoesIaCentralContabil")).GetProperty("options").GetArrayLength());
        var linhas = Enumerable.Range(1, 250).Select(i => new Dictionary<string, object?> { ["Loja"] = i % 2 == 0 ? "Centro" : "Norte", ["Valor"] = (double)i }).ToList();
        var plano = Newtonsoft.Json.Linq.JObject.Parse("""
            {"consultas":[
              {"id":"total","objetivo":"Total por loja","sql":"SELECT Loja, SUM(Valor) AS total FROM dados GROUP BY Loja ORDER BY Loja"},
              {"id":"lista","objetivo":"Todas","sql":"SELECT Valor FROM dados","listar_todos":true},
              {"id":"amostra","objetivo":"Amostra","sql":"SELECT Valor FROM dados"}]}
            """);
        var resultado = await new DefaultWebController().ExecutarSqlPlanoAnaliticoApresentacao(plano, new() { ["vendas"] = linhas });
        var r = (Newtonsoft.Json.Linq.JArray)resultado["RESULTADOS_ANALITICOS"];
        Assert.Equal(15750.0, (double)r[0]["linhas"][0]["total"]);
        Assert.Equal("Centro", (string)r[0]["linhas"][0]["Loja"]);
        Assert.Equal(250, ((Newtonsoft.Json.Linq.JArray)r[1]["linhas"]).Count);
        Assert.Equal(200, ((Newtonsoft.Json.Linq.JArray)r[2]["linhas"]).Count);
        Assert.True((bool)r[2]["truncado"]);
    }

    // The last update of a dashboard needs a logged-in company.
    [Fact]
    public async Task Last_update_needs_a_session()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.Browser().GetAsync("/DefaultWeb/UltimaAtualizacaoDashboard?dashboardId=dashboard1")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Session().GetAsync("/DefaultWeb/UltimaAtualizacaoDashboard?dashboardId=dashboard1")).StatusCode);
    }

    // Analysis of an uploaded document: the document and the instructions go to
    // the model endpoint the request names (here a local server answering as Gemini, fenced
    // JSON), and the saved result follows the analysis rules: periods oldest first, an amount in
    // parentheses negative, a missing trend filled from the first and last values.
    [Fact]
    public async Task Uploaded_document_is_analysed_by_the_named_endpoint()
    {
        var c = Session(chaveia: "chave-teste");
        string docId = await Documento(c, "balanco.pdf", System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF"), "2026-02");

        string texto = "```json\n{\"indicators\":[{\"name\":\"Liquidez\",\"values\":[{\"period\":\"2025\",\"value\":5,\"formatted\":\"(5,00)\"},{\"period\":\"2024\",\"value\":3,\"formatted\":\"3,00\"}]}]}\n```";
        using var servidor = LocalApi.Start(_ => ("application/json", JsonSerializer.Serialize(new { candidates = new[] { new { content = new { parts = new[] { new { text = texto } } } } } })));

        var inicio = await PostJson(c, "Analyze", new { FileGuid = docId, Prompt = "Analise o balanço", Modo = "indicadores", Endpoint = servidor.Url });
        string arquivo = Path.Combine(AppFactory.DataDir, "analises", inicio.GetProperty("analysisId").GetString() + ".json");
        for (int i = 0; i < 100 && !File.Exists(arquivo); i++) await Task.Delay(100);
        var pedido = servidor.Requests.Single();
        Assert.Equal("chave-teste", pedido.Headers["x-goog-api-key"]);
        Assert.Contains("JVBERi0xLjQK", pedido.Body);
        var indicador = JsonDocument.Parse(File.ReadAllText(arquivo)).RootElement.GetProperty("indicators")[0];
        Assert.Equal("2024", indicador.GetProperty("values")[0].GetProperty("period").GetString());
        Assert.Equal(-5, indicador.GetProperty("values")[1].GetProperty("value").GetDouble());
        Assert.Equal("Piorou", indicador.GetProperty("trend").GetProperty("label").GetString());
    }

    // An analysis of a blank or unknown document does not start.
    [Fact]
    public async Task Analysis_refuses_blank_or_unknown_document()
    {
        Assert.Equal(HttpStatusCode.NotFound, (await Session(chaveia: "k").PostAsJsonAsync("/DefaultWeb/Analyze", new { FileGuid = "naoexiste", Prompt = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Session().PostAsJsonAsync("/DefaultWeb/Analyze", new { FileGuid = "", Prompt = "x" })).StatusCode);
    }

    // The segment suggestion reads the shipped catalog (wwwroot/js/ComponentesIA_Metadata.json of
    // the working folder, as the README's start has it) and asks the AI (OpenAI, a public host fixed
    // in the code) to pick among its segments: run up to that call, which gives no reply here.
    [Fact]
    public async Task Segment_suggestion_reads_the_catalog_and_asks_the_AI()
    {
        var root = factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
        CopyFolder(Path.Combine(root, "wwwroot", "js"), Path.Combine(AppFactory.WorkDir, "wwwroot", "js"));
        string login = Name("seg");
        var c = TestSupport.Session(factory, ("login", login), ("lempresa", "EMPDW"), ("log", "true"));
        var r = await c.PostAsJsonAsync("/DefaultWeb/SugerirSegmentosDashboardIA", new { Campos = new[] { "cliente", "valor_venda" } });
        Assert.Equal(HttpStatusCode.BadGateway, r.StatusCode);
        string log = File.ReadAllText(Path.Combine(AppFactory.WorkDir, "log", "log_" + login + ".txt"));
        Assert.Contains("Nome= modelo usado", log);
        Assert.Contains("Nome= SUGESTAO SEGMENTOS IA FormatException", log); // the AI's (missing) reply held no JSON
    }

    // The automatic dashboard takes its template from the segment's group in the shipped
    // catalog; fields the source lacks are refused, the source's own fields go on to the AI call
    // (a public host fixed in the code, not reached from here: run up to the call).
    [Fact]
    public async Task Automatic_dashboard_takes_the_segment_template_from_the_catalog()
    {
        var root = factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
        CopyFolder(Path.Combine(root, "wwwroot", "js"), Path.Combine(AppFactory.WorkDir, "wwwroot", "js"));
        VendasDashboard(Projeto(modulo: "BIAUTO"), "auto");
        var c = Session(modulo: "BIAUTO", tipochaveia: "chatgpt", chaveia: "chave-openai");
        object Pedido(params string[] campos) => new { dashboardIdSelected = "auto", dataSourceIdSelected = "Vendas", dashboardAutomatico = true, segmento = "financeiro", query = "painel de vendas", indicadores = new[] { new { type = "bar", title = "Vendas por regiao", fields = campos } } };
        Assert.Equal("Erro: Selecione campos válidos.", (await PostJson(c, "newdashIA", Pedido("cidade"))).GetProperty("result").GetString());
        using var chamadas = new OutgoingHosts();
        var r = await PostJson(c, "newdashIA", Pedido("regiao", "valor"));
        Assert.False(r.GetProperty("status").GetBoolean());   // OpenAI gave no dashboard
        Assert.Contains("api.openai.com", chamadas.Hosts);
    }

    // The screen itself: without a logged-in session DefaultWeb ends the session flow.
    [Fact]
    public async Task DefaultWeb_without_login_ends_the_session_flow()
    {
        var r = await Session(login: "").GetAsync("/DefaultWeb");
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Contains("modulos_sair", r.Headers.Location?.OriginalString);
    }

    // A snapshot keeps the data of the dashboard's sources; a dashboard with no
    // source gives no snapshot and leaves no partial files, and the list stays empty.
    [Fact]
    public async Task Snapshot_without_sources_is_refused_and_cleaned()
    {
        string projeto = Projeto(modulo: "BISNAP");
        File.WriteAllText(Path.Combine(projeto, "DashboardWeb", "dashboard5.xml"), DashboardXml);
        var c = Session(modulo: "BISNAP");
        var salvo = await PostJson(c, "SalvarSnapshotDashboard", new { DashboardId = "dashboard5" });
        Assert.False(salvo.GetProperty("success").GetBoolean());
        Assert.Equal("Nenhuma fonte foi salva no snapshot.", salvo.GetProperty("message").GetString());
        Assert.Empty(Directory.GetFiles(Path.Combine(projeto, "snapshot", "dashboard5")));
        Assert.DoesNotContain("dashboard5_", (await PostJson(c, "ListarSnapshotsDashboard", new { DashboardId = "dashboard5" })).ToString());
    }

    /// <summary>A dashboard of the project whose SQL source "Vendas" (query "Q") reads two rows through a SQLite connection of the company.</summary>
    static void VendasDashboard(string projeto, string id)
    {
        string db = Path.Combine(AppFactory.DataDir, Name("vendas") + ".db"), conexao = Name("vendas");
        Exec(db, "create table vendas (regiao text, valor real); insert into vendas values ('Norte', 10), ('Sul', 5)");
        Exec("Conexoes.db", "insert into conexoes (nome, empresa, usuario, tipo, servidor) values (@n, 'EMPDW', '', 'sqlite', @s)", ("@n", conexao), ("@s", db));
        File.WriteAllText(Path.Combine(projeto, "DashboardWeb", id + ".xml"), "<Dashboard><Title Text=\"Vendas\" /><DataSources><SqlDataSource Name=\"Vendas\" ComponentName=\"ds1\">" +
            "<Connection Name=\"" + conexao + "\" FromAppConfig=\"true\" /><Query Type=\"CustomSqlQuery\" Name=\"Q\"><Sql>select regiao, valor from vendas</Sql></Query></SqlDataSource></DataSources><Items /></Dashboard>");
    }


    // A snapshot freezes the rows of the dashboard's SQL source in its extract.
    [Fact]
    public async Task Snapshot_freezes_the_rows_of_the_sql_source()
    {
        string projeto = Projeto(modulo: "BISNAPSQL");
        VendasDashboard(projeto, "vendas");
        var salvo = await PostJson(Session(modulo: "BISNAPSQL"), "SalvarSnapshotDashboard", new { DashboardId = "vendas" });
        Assert.True(salvo.GetProperty("success").GetBoolean(), salvo.ToString());
        Assert.Equal(["Norte 10", "Sul 5"], Linhas(Directory.GetFiles(Path.Combine(projeto, "snapshot", "vendas"), "*.dat").Single()));
    }

    // The offline extract of a dashboard's SQL source keeps its rows, read through the
    // connection the program configures (SQLDataSource_ConfigureDataConnection).
    [Fact]
    public async Task Offline_extract_keeps_the_rows_of_the_sql_source()
    {
        string projeto = Projeto(modulo: "BIOFF");
        VendasDashboard(projeto, "vendas");
        var c = Session(modulo: "BIOFF");
        Assert.True((await TestSupport.PostJson(c, "/ConfigDashbWebOffline/salvar_aba", new { aba = "vendas", loffline = "Vendas", dhoras = "", ahoras = "" })).GetProperty("status").GetBoolean());
        Assert.Equal("offline", await c.GetStringAsync("/DefaultWeb/extractdatasourc?dashboardcurrentid=vendas&update=true"));
        Assert.Equal(["Norte 10", "Sul 5"], Linhas(Path.Combine(projeto, "dados_offline", "Q_vendas.dat")));
    }

    // A dashboard's object source becomes the SQL of its .memo in the company's Datasources
    // folder; a folder outside the company's folder, or a dashboard outside DashboardWeb, is refused.
    [Fact]
    public async Task Object_source_is_converted_from_its_memo_and_outside_folders_refused()
    {
        string projeto = Projeto(modulo: "BICONV");
        const string objeto = "<Dashboard><Title Text=\"Conv\" /><DataSources><ObjectDataSource Name=\"Vendas\" ComponentName=\"ods1\" /></DataSources><Items /></Dashboard>";
        string dashboard = Path.Combine(projeto, "DashboardWeb", "conv.xml"), foraDashboard = Path.Combine(projeto, "conv.xml");
        File.WriteAllText(dashboard, objeto);
        File.WriteAllText(foraDashboard, objeto);
        string fora = Path.Combine(AppFactory.WorkDir, "..", "fora");
        foreach (var (pasta, sql) in new[] { (PastaEmpresa, "select 1"), (fora, "select 2") })
        {
            Directory.CreateDirectory(Path.Combine(pasta, "Datasources", "BICONV"));
            File.WriteAllText(Path.Combine(pasta, "Datasources", "BICONV", "Vendas.memo"), sql);
        }
        var c = Session(modulo: "BICONV");
        async Task<bool> Converter(string pasta, string id) => (await PostJson(c, "convertpub?pasta=" + Uri.EscapeDataString(pasta), new { dashboardcurrentid = id })).GetProperty("status").GetBoolean();
        Assert.False(await Converter(fora, "conv"));
        Assert.False(await Converter(PastaEmpresa, "../conv"));
        Assert.Equal(objeto, File.ReadAllText(dashboard));
        Assert.Equal(objeto, File.ReadAllText(foraDashboard));
        Assert.True(await Converter(PastaEmpresa, "conv"));
        Assert.Contains("select 1", File.ReadAllText(dashboard));
    }

    // An Excel source gives the rows of its named sheet (here to a snapshot's extract).
    [Fact]
    public async Task Excel_source_gives_the_rows_of_its_sheet()
    {
        string projeto = Projeto(modulo: "BISNAPXLS");
        var planilha = new NPOI.XSSF.UserModel.XSSFWorkbook();
        planilha.CreateSheet("Outra").CreateRow(0).CreateCell(0).SetCellValue("nada");
        var aba = planilha.CreateSheet("Estoque");
        aba.CreateRow(0).CreateCell(0).SetCellValue("produto");
        aba.GetRow(0).CreateCell(1).SetCellValue("qtd");
        foreach (var (i, produto, qtd) in new[] { (1, "Caneta", 3), (2, "Lápis", 7) })
        {
            var linha = aba.CreateRow(i);
            linha.CreateCell(0).SetCellValue(produto);
            linha.CreateCell(1).SetCellValue(qtd);
        }
        string arquivo = Path.Combine(projeto, "estoque.xlsx");
        using (var f = File.Create(arquivo)) planilha.Write(f);
        File.WriteAllText(Path.Combine(projeto, "DashboardWeb", "estoque.xml"), "<Dashboard><Title Text=\"Estoque\" /><DataSources><ExcelDataSource Name=\"Estoque\" ComponentName=\"dsx\" FileName=\"" + arquivo +
            "\"><SourceOptions><ImportSettings WorksheetName=\"Estoque\" /></SourceOptions></ExcelDataSource></DataSources><Items /></Dashboard>");
        var salvo = await PostJson(Session(modulo: "BISNAPXLS"), "SalvarSnapshotDashboard", new { DashboardId = "estoque" });
        Assert.True(salvo.GetProperty("success").GetBoolean(), salvo.ToString());
        Assert.Equal(["Caneta 3", "Lápis 7"], Linhas(Directory.GetFiles(Path.Combine(projeto, "snapshot", "estoque"), "*.dat").Single()));
    }

    // Presentations: a saved presentation result is downloaded as a DOCX with
    // its title, sections, KPI table and conclusion.
    [Fact]
    public async Task Presentation_result_is_downloaded_as_docx()
    {
        var c = Session();
        string docId = await Documento(c, "dre.pdf", System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF"), "2026-04");
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/DefaultWeb/BaixarApresentacaoCentralContabilDocx?docId=" + docId)).StatusCode);
        string resultado = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["TITULO_APRESENTACAO"] = "Resultado do trimestre",
            ["RESUMO_EXECUTIVO"] = "Receita cresceu.",
            ["KPIS_JSON"] = new[] { new { titulo = "Margem", valor = "12%", variacao = "+2", tendencia = "alta", nota = "" } },
            ["CONCLUSAO_ESTRATEGICA"] = "Manter o ritmo."
        });
        await Post(c, "SalvarResultadoApresentacaoCentralContabil", new { DocId = docId, Resultado = resultado });
        var r = await c.GetAsync("/DefaultWeb/BaixarApresentacaoCentralContabilDocx?docId=" + docId);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        using var docx = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(new MemoryStream(await r.Content.ReadAsByteArrayAsync()), false);
        string texto = docx.MainDocumentPart.Document.Body.InnerText;
        foreach (var parte in new[] { "Resultado do trimestre", "Resumo executivo", "Receita cresceu.", "Indicadores principais", "Margem", "12%", "Conclusão", "Manter o ritmo." })
            Assert.Contains(parte, texto);
        Assert.Single(docx.MainDocumentPart.Document.Body.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>(), t => t.InnerText.Contains("Margem"));
    }

    // Data sources: the accounting centre's data source is set on a company
    // connection and its chart-of-accounts query generates the companies.
    [Fact]
    public async Task Data_source_query_generates_the_companies()
    {
        var c = Session(empresa: "EMPCC");
        string db = Path.Combine(AppFactory.DataDir, "contabil_" + Guid.NewGuid().ToString("N") + ".db");
        using (var cn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + db))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "create table plano (cod text, nome text); insert into plano values ('10', 'Matriz'), ('20', 'Filial Sul'), ('10', 'Matriz repetida'), ('30', 'Filial Sul');";
            cmd.ExecuteNonQuery();
        }
        var conexao = new { nome = "contab", tipo = "sqlite", usuario = "", servidor = db, datasource = "", login = "", senha = "", cstring = "" };
        Assert.True((await c.PostAsJsonAsync("/Conexoes/btnSalvar", conexao)).IsSuccessStatusCode);
        await Post(c, "SalvarConfiguracaoFonteDadosCentralContabil", new
        {
            Conexao = "contab", UsuarioConexao = "", Erp = "outros",
            Query = "select cod as EMPRESA_ID, nome as EMPRESA from plano",
            QueryPeriodos = "select '2026-01' as ANOMES",
            QuerySaldos = "select cod as CONTA_ID, '2026-01' as ANOMES, 0 as CREDITO, 0 as DEBITO, 0 as VALOR from plano"
        });
        await Post(c, "GerarEmpresasFonteDadosCentralContabil", new { });
        string empresas = (await GetJson(c, "/DefaultWeb/ConfiguracaoEmpresasCentralContabil")).ToString();
        Assert.Contains("Matriz", empresas);
        Assert.Contains("Filial Sul", empresas);
        Assert.DoesNotContain("Matriz repetida", empresas);
        // Two ERP companies of the same name but different codes stay two companies.
        var filiais = (await GetJson(c, "/DefaultWeb/ConfiguracaoEmpresasCentralContabil")).GetProperty("empresas").EnumerateArray()
            .Where(e => e.GetProperty("Nome").GetString() == "Filial Sul").Select(e => e.GetProperty("codigoExterno").GetString()).OrderBy(x => x);
        Assert.Equal(new[] { "20", "30" }, filiais);
    }

    // The analysis of a document with Gemini chosen goes to Gemini's address (a
    // public host fixed in the code, not reached from here: run up to the call), not to OpenAI.
    [Fact]
    public async Task Document_analysis_with_Gemini_chosen_calls_Gemini()
    {
        var c = Session(tipochaveia: "gemini", chaveia: "chave-gemini");
        string docId = await Documento(c, "balancete.txt", System.Text.Encoding.UTF8.GetBytes("Receita;100\n"), "2026-05");
        using var chamadas = new OutgoingHosts();
        var r = await c.PostAsJsonAsync("/DefaultWeb/AnalisarDocumentoCentralContabil", new { DocId = docId, Modo = "indicadores", ModeloIA = "gemini", Salvar = false });
        Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);   // Gemini gave no analysis
        Assert.Contains("generativelanguage.googleapis.com", chamadas.Hosts);
        Assert.DoesNotContain("api.openai.com", chamadas.Hosts);
    }

    // The presentation data gives the indicators of the document's analysis as
    // they were saved (here an analysis result imported for it).
    [Fact]
    public async Task Presentation_data_gives_the_saved_indicators()
    {
        var c = Session();
        byte[] balanco = System.Text.Encoding.UTF8.GetBytes("Ativo;100\nPassivo;40\n");
        string docId = await Documento(c, "balanco.txt", balanco, "2026-06");
        var resultado = JsonSerializer.Serialize(new
        {
            formatVersion = 1, documentId = docId, mode = "indicadores", documentSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(balanco)).ToLowerInvariant(),
            analysis = new { periods = new[] { "2025" }, indicators = new[] { new { name = "Liquidez", values = new[] { new { period = "2025", value = 2.5 } } } } }
        });
        var envio = new MultipartFormDataContent { { new StringContent(resultado), "arquivo", "resultado.json" }, { new StringContent(docId), "docId" }, { new StringContent("indicadores"), "modo" } };
        var importado = await c.PostAsync("/DefaultWeb/ImportarResultadoAnaliseCentralContabil", envio);
        Assert.True(importado.IsSuccessStatusCode, await importado.Content.ReadAsStringAsync());
        var indicador = (await GetJson(c, "/DefaultWeb/DadosApresentacaoCentralContabil?docId=" + docId)).GetProperty("indicadores")[0];
        Assert.Equal("Liquidez", indicador.GetProperty("name").GetString());
        Assert.Equal(2.5, indicador.GetProperty("values")[0].GetProperty("value").GetDouble());
    }

    // The image saved on the accounting centre's project settings reads back as
    // its file name.
    [Fact]
    public async Task Project_image_reads_back_as_its_file_name()
    {
        Exec("Aplicativos.db", "insert into aplicativos (empresa, modulo, amigavel) values ('EMPIMG', 'CCIMG', 'Contábil')");
        var c = Session(empresa: "EMPIMG", modulo: "CCIMG");
        var envio = new MultipartFormDataContent { { new StringContent("Central"), "nomeAmigavel" }, { new ByteArrayContent(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 0 }), "imagem", "logo.png" } };
        var salvo = await c.PostAsync("/DefaultWeb/SalvarConfiguracaoProjetoCentralContabil", envio);
        Assert.True(salvo.IsSuccessStatusCode, await salvo.Content.ReadAsStringAsync());
        string imagem = (await GetJson(c, "/DefaultWeb/ConfiguracaoProjetoCentralContabil")).GetProperty("imagem").GetString();
        Assert.Matches("^central_projeto_[0-9a-f]{32}\\.png$", imagem);
        Assert.True(File.Exists(Path.Combine(AppFactory.WorkDir, "wwwroot", "images", imagem)));
    }

    // On a fresh install (the data folder made from the shipped schema, as the
    // program's start makes it, and no log-in yet) an agent is saved.
    [Fact]
    public async Task Agent_is_saved_on_a_fresh_install()
    {
        var c = Session();
        string novo = Path.Combine(AppFactory.WorkDir, "..", Name("nova"), "src");
        Directory.CreateDirectory(novo);
        Directory.SetCurrentDirectory(novo);
        try
        {
            DataFolder.Ensure(factory.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().ContentRootPath);
            var salvo = await PostJson(c, "SalvarAgente", new { Projeto = "BIDW", Dashboard = "dashboard1", ComponenteId = "cardVendas", NotificacaoMensagem = "Meta do dia" });
            Assert.True(salvo.GetProperty("ok").GetBoolean(), salvo.ToString());
            Assert.Equal("Meta do dia", Scalar(Path.Combine(novo, "..", "BIWebIAdb", "Alertas.db"), "select NotificacaoMensagem from Alertas"));
        }
        finally
        {
            Directory.SetCurrentDirectory(AppFactory.WorkDir);
        }
    }

    // The insight AI reads the file uploaded to the component's settings and goes
    // on to the AI call (a public host fixed in the code, not reached from here: run up to the call).
    [Fact]
    public async Task Insight_AI_reads_its_uploaded_file_and_calls_the_AI()
    {
        Projeto();
        var c = Session(tipochaveia: "chatgpt", chaveia: "chave-openai");
        var envio = Formulario(System.Text.Encoding.UTF8.GetBytes("Meta do trimestre: 10%"), "notas.txt", ("dashboardId", "dashboard3"), ("itemName", "grid2"));
        Assert.True((await c.PostAsync("/DefaultWeb/UploadArquivoInsightIA", envio)).IsSuccessStatusCode);
        using var chamadas = new OutgoingHosts();
        var r = await c.PostAsJsonAsync("/DefaultWeb/Ai", new { tp = "insightautomatico", dashboardId = "dashboard3", itemName = "grid2", Pergunta = "Resuma" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Contains("api.openai.com", chamadas.Hosts);

        // With DeepSeek, a file longer than the model's character budget still goes on to DeepSeek.
        Exec("Empresas.db", "insert into empresas (empresa, deepkey) values ('EMPDS', 'chave-deepseek')");
        Projeto("EMPDS");
        var ds = Session(empresa: "EMPDS", tipochaveia: "deepseek", chaveia: "chave-deepseek");
        Assert.True((await ds.PostAsync("/DefaultWeb/UploadArquivoInsightIA", Formulario(System.Text.Encoding.UTF8.GetBytes(new string('x', 2_800_001)), "longo.txt", ("dashboardId", "dashboard3"), ("itemName", "grid2")))).IsSuccessStatusCode);
        using var chamadasDs = new OutgoingHosts();
        Assert.Equal(HttpStatusCode.OK, (await ds.PostAsJsonAsync("/DefaultWeb/Ai", new { tp = "insightautomatico", dashboardId = "dashboard3", itemName = "grid2", Pergunta = "Resuma" })).StatusCode);
        Assert.Contains("api.deepseek.com", chamadasDs.Hosts);
    }

    // The presentation's listing query (listar_todos) run on its rows fills
    // TABELA_JSON with those rows; the model's calls around it need its reply, so the steps between
    // them are run on the controller.
    [Fact]
    public async Task Presentation_listing_fills_the_table_with_the_query_rows()
    {
        var linhas = new[] { ("Norte", 10.0), ("Sul", 4.0), ("Norte", 5.0) }.Select(x => new Dictionary<string, object?> { ["regiao"] = x.Item1, ["valor"] = x.Item2 }).ToList();
        var plano = Newtonsoft.Json.Linq.JObject.Parse("""{"consultas":[{"id":"lista","objetivo":"Por região","sql":"SELECT regiao, SUM(valor) AS total FROM dados GROUP BY regiao ORDER BY regiao","listar_todos":true}]}""");
        var controlador = new DefaultWebController();
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        var analise = await (Task<Newtonsoft.Json.Linq.JObject>)typeof(DefaultWebController).GetMethod("ExecutarPlanoAnaliseApresentacao", flags).Invoke(controlador, [new Dictionary<string, List<Dictionary<string, object?>>> { ["vendas"] = linhas }, plano]);
        var apresentacao = Newtonsoft.Json.Linq.JObject.Parse("""{"TABELA_JSON":{"titulo":"Do modelo","colunas":["x"],"linhas":[["1"]]}}""");
        typeof(DefaultWebController).GetMethod("AplicarListagemObrigatoriaApresentacao", flags).Invoke(controlador, [apresentacao, analise]);
        Assert.Equal("""{"titulo":"Por região","colunas":["regiao","total"],"linhas":[["Norte","15.0"],["Sul","4.0"]]}""", apresentacao["TABELA_JSON"].ToString(Newtonsoft.Json.Formatting.None));
    }
}
