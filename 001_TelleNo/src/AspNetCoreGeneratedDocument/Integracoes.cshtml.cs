/*
 * Renders the integrations page, where one company-wide set of credentials is configured per
 * cloud-storage, ERP or store provider, and where offline sync schedules for the ERP-style
 * providers are managed. On the server side it only sets the title, subtitle, layout and return
 * link, then picks each card's badge and login or logout button from boolean ViewBag flags.
 * Everything else is fixed markup plus one inline script that drives every modal through JSON
 * calls to /Conexoes actions, keyed by each button's data-provider value. The script keeps shared
 * state in closure variables: the endpoint catalog, the schedule list, the polling timer and the
 * tracked schedule id.
 */
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Conexoes_Integracoes), @"mvc.1.0.view", @"/Views/Conexoes/Integracoes.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
    // The two checksum attributes hold SHA-256 digests of the view source and of _ViewImports;
    // they are opaque hashes and nothing here reads them. The class derives from
    // RazorPage<dynamic>, so there is no typed model and every server input comes from ViewBag.
    // CreateNewOnMetadataUpdate asks the runtime to build a new instance of the type, rather than
    // patch the existing one, when a metadata update is applied.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"5286e8c1b36ad5cf4bb42af460317edb0f290e6624ab8e08323e6cd1fffd4634", @"/Views/Conexoes/Integracoes.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Conexoes/Integracoes.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Conexoes_Integracoes : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page into the response in document order, and nothing in it awaits.
        /// Each ViewBag flag tested in an if must hold a real bool. A dynamic null or a non-boolean
        /// value makes the runtime binder throw, and the page fails to render. The controller
        /// therefore has to set every flag used below on every request.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Titulo and SubTitulo stay in ViewBag, which the layout shares with this body. The
            // layout runs after the body, so it can read them.
            ViewBag.Titulo = "Integrações";
            ViewBag.SubTitulo = "Acessos compartilhados pela empresa";
            // A bare name like "_Layout" is resolved by the view engine's normal search, first in
            // Views/Conexoes and then in Views/Shared. The page content is then rendered in the
            // layout's RenderBody.
            Layout = "_Layout";
            // The integration grid uses auto-fit with a 290px minimum and a 16px gap. A 900px-wide
            // tile fits 2 columns (2×290+16 = 596); 3 columns would need 3×290+2×16 = 902px. The
            // endpoint options list is absolutely positioned with z-index 1055 so it opens over
            // the modal content below it instead of pushing it down. The reconnect multi-select is
            // capped at 76px tall and scrolls, so a long user list doesn't stretch the modal.
            WriteLiteral("\n<style>\n" +
                "    .integration-grid { display:grid; grid-template-columns:repeat(auto-fit,minmax(290px,1fr)); gap:16px; }\n" +
                "    .integration-card { background:#fff; border:1px solid #dfe5ea; border-radius:8px; padding:20px; }\n" +
                "    .integration-card h3 { font-size:18px; margin:0 0 8px; }\n" +
                "    .integration-card p { min-height:42px; color:#60717b; font-size:13px; }\n" +
                "    .integration-actions { display:flex; flex-wrap:wrap; gap:8px; align-items:center; }\n" +
                "    .reconnect-users-group .select2-container { width:100% !important; }\n" +
                "    .reconnect-users-group .select2-selection--multiple { min-height:38px; max-height:76px; overflow-y:auto; }\n" +
                "    .erp-days { display:flex; flex-wrap:wrap; gap:10px; }\n" +
                "    .erp-days label { margin:0; font-weight:400; }\n" +
                "    .erp-endpoint-picker { position:relative; }\n" +
                "    .erp-endpoint-picker summary { cursor:pointer; padding:9px 12px; border:1px solid #ced4da; border-radius:4px; background:white; }\n" +
                "    .erp-endpoint-options { position:absolute; top:100%; left:0; right:0; z-index:1055; max-height:280px; overflow:auto; padding:8px; background:white; border:1px solid #ced4da; box-shadow:0 4px 12px #0002; }\n" +
                "    .erp-endpoint-options label { display:flex; align-items:flex-start; gap:8px; padding:8px; margin:0; cursor:pointer; font-weight:400; overflow-wrap:anywhere; }\n" +
                "    .erp-endpoint-options label:hover { background:#f1f4f8; }\n" +
                "    .erp-endpoint-options input { margin-top:4px; flex-shrink:0; }\n" +
                "</style>\n" +
                "\n" +
                "<div class=\"tile\">\n" +
                "    <div class=\"d-flex justify-content-between align-items-center mb-3\">\n" +
                "        <div>\n" +
                "            <h2 class=\"line-head mb-1\">Integrações</h2>\n" +
                "            <small class=\"text-muted\">Configure o acesso uma vez e reutilize-o em várias conexões e dashboards.</small>\n" +
                "        </div>\n" +
                "        <button type=\"button\" class=\"btn btn-sm btn-secondary\"");
            // The onclick value is built from three parts: a literal prefix, ViewBag.ctx and the
            // closing quote. The count argument 3 must match the number of WriteAttributeValue
            // calls before EndWriteAttribute. The other numbers are positions and lengths in the
            // view source, not values used by the page.
            BeginWriteAttribute("onclick", " onclick=\"", 1917, "\"", 1976, 3);
            WriteAttributeValue("", 1927, "location.href='/Conexoes/Listar?ctx=", 1927, 36, true);
            // Passing false as the literal flag makes Razor HTML-encode ctx. It is written inside
            // the quoted query string of the location.href assignment.
            WriteAttributeValue("", 1963, ViewBag.ctx, 1963, 12, false);
            WriteAttributeValue("", 1975, "'", 1975, 1, true);
            EndWriteAttribute();
            // Each Configurações button opens its modal through Bootstrap data-toggle and
            // data-target attributes. For Google Drive the fields are filled once at page load by
            // the ObterConfiguracoesGoogleDrive call in the script, not each time the modal opens.
            // Reopening the modal therefore shows whatever was last typed or loaded.
            WriteLiteral(">Retornar às conexões</button>\n" +
                "    </div>\n" +
                "\n" +
                "    <div class=\"integration-grid\">\n" +
                "        <div class=\"integration-card\">\n" +
                "            <h3><i class=\"fa fa-google\"></i> Google Drive</h3>\n" +
                "            <p>Login compartilhado para todas as planilhas Google Drive da empresa.</p>\n" +
                "            <div class=\"integration-actions\">\n" +
                "                <button type=\"button\" class=\"btn btn-sm btn-primary\" data-toggle=\"modal\" data-target=\"#modalGoogle\">Configurações</button>\n");
            // The login click first opens a placeholder tab synchronously inside the click
            // handler, because browsers allow window.open during a user gesture but usually block
            // it from an AJAX callback. Only then does it POST to btnLogin. That action's response
            // body is the login URL itself, not a JSON object. An empty body closes the tab and
            // shows a configure-first error.
            if (ViewBag.googleAutenticado)
            {
                // Logout posts to btnLogout and reloads on success, so this flag is read again and
                // the login button comes back.
                WriteLiteral("                    <span class=\"badge bg-success\">Autenticado</span>\n" +
                    "                    <button id=\"logoutGoogle\" type=\"button\" class=\"btn btn-sm btn-outline-danger\">Logout</button>\n");
            }
            else
            {
                // If the popup is blocked, abrirAbaLogin warns and returns null, and the click
                // stops before any request is sent. The placeholder tab's opener is set to null
                // before it is navigated with location.replace, which keeps the placeholder out of
                // that tab's history.
                WriteLiteral("                    <button id=\"loginGoogle\" type=\"button\" class=\"btn btn-sm btn-outline-warning\">Login Google Drive</button>\n");
            }
            // After a login in another tab, this page reloads when a storage event arrives for the
            // key mybi-oauth-complete with a non-empty value. Browsers fire storage events only in
            // other documents of the same origin than the one that wrote the key, which is how a
            // login finished elsewhere refreshes these badges. A query string of status=success
            // also shows a success alert on load.
            WriteLiteral("            </div>\n" +
                "        </div>\n" +
                "        <div class=\"integration-card\">\n" +
                "            <h3><i class=\"fa fa-cloud\"></i> OneDrive Pessoal</h3>\n" +
                "            <p>Login compartilhado para arquivos de contas Microsoft pessoais.</p>\n" +
                "            <div class=\"integration-actions\">\n" +
                "                <button type=\"button\" class=\"btn btn-sm btn-primary\" data-toggle=\"modal\" data-target=\"#modalODP\">Configurações</button>\n");
            // The OneDrive Pessoal login expects JSON from btnLoginOneDrivePersonal with both
            // status and url set. If either is missing, the placeholder tab is closed and
            // x.message is shown. A request failure also closes the tab before the shared erro
            // handler runs.
            if (ViewBag.oneDrivePessoalAutenticado)
            {
                WriteLiteral("                    <span class=\"badge bg-success\">Autenticado</span>\n" +
                    "                    <button id=\"logoutODP\" type=\"button\" class=\"btn btn-sm btn-outline-danger\">Logout</button>\n");
            }
            else
            {
                WriteLiteral("                    <button id=\"loginODP\" type=\"button\" class=\"btn btn-sm btn-outline-warning\">Login OneDrive</button>\n");
            }
            // OneDrive Pessoal settings are loaded once at page load from
            // ObterConfigOneDrivePersonal. Saving them hides the modal without reloading, so this
            // card's buttons don't change until a login or logout reloads the page.
            WriteLiteral("            </div>\n" +
                "        </div>\n" +
                "        <div class=\"integration-card\">\n" +
                "            <h3><i class=\"fa fa-share-alt\"></i> SharePoint</h3>\n" +
                "            <p>Credenciais, site e biblioteca compartilhados pelas conexões SharePoint.</p>\n" +
                "            <div class=\"integration-actions\"><button type=\"button\" class=\"btn btn-sm btn-primary configMicrosoft\" data-provider=\"sharepoint\" data-toggle=\"modal\" data-target=\"#modalMicrosoft\">Configurações</button>");
            // SharePoint and OneDrive Empresarial share one modal. The configMicrosoft click
            // stores the provider in the hidden msProvider field, sets the title and shows the
            // Site ID group only for sharepoint. It then fetches that provider's saved values from
            // ObterConfigMicrosoft on every open. The inputs are shared, so values from the
            // previously opened provider stay in place until that response overwrites them.
            if (ViewBag.sharePointConfigurado)
            {
                WriteLiteral(" <span class=\"badge bg-success\">Configurado</span> ");
            }
            else
            {
                WriteLiteral(" <span class=\"badge bg-warning\">Não configurado</span> ");
            }
            // Saving the Microsoft form checks x.success, while most other save handlers check
            // x.status. On success it reloads after 700 ms, which recomputes sharePointConfigurado
            // and oneDriveConfigurado for these badges.
            WriteLiteral("</div>\n" +
                "        </div>\n" +
                "        <div class=\"integration-card\">\n" +
                "            <h3><i class=\"fa fa-cloud\"></i> OneDrive Empresarial</h3>\n" +
                "            <p>Credenciais e Drive compartilhados pelas conexões OneDrive Empresarial.</p>\n" +
                "            <div class=\"integration-actions\"><button type=\"button\" class=\"btn btn-sm btn-primary configMicrosoft\" data-provider=\"onedrive\" data-toggle=\"modal\" data-target=\"#modalMicrosoft\">Configurações</button>");
            if (ViewBag.oneDriveConfigurado)
            {
                // Each badge is a plain span. Only a full page reload can change it, after the
                // matching save handler reloads.
                WriteLiteral(" <span class=\"badge bg-success\">Configurado</span> ");
            }
            else
            {
                WriteLiteral(" <span class=\"badge bg-warning\">Não configurado</span> ");
            }
            // Beltaro uses its own modal instead of mktConfig. Its offline title is special-cased as
            // Beltaro Fendatra because mktNames has no beltaro key.
            WriteLiteral("</div>\n" +
                "        </div>\n" +
                "        <div class=\"integration-card\">\n" +
                "            <h3><i class=\"fa fa-line-chart\"></i> Beltaro – Fendatra</h3>\n" +
                "            <p>Web Service de Saída Padrão para vendas, produtos, clientes, estoque e financeiro.</p>\n" +
                "            <div class=\"integration-actions\"><button type=\"button\" class=\"btn btn-sm btn-primary\" data-toggle=\"modal\" data-target=\"#modalBeltaro\">Configurações</button>" +
                "<button type=\"button\" class=\"btn btn-sm btn-outline-primary erpOffline\" data-provider=\"beltaro\"><i class=\"fa fa-database\"></i> Dados offline</button>");
            // Beltaro settings are loaded once at page load from ObterConfigBeltaro. Endpoint,
            // user and password fall back to the same fixed values shown as placeholders when the
            // server returns empty ones; portal, key and group are set as returned. Saving posts
            // all six fields as JSON and reloads after 700 ms so this flag is recomputed.
            if (ViewBag.beltaroConfigurado)
            {
                WriteLiteral(" <span class=\"badge bg-success\">Configurado</span> ");
            }
            else
            {
                WriteLiteral(" <span class=\"badge bg-warning\">Não configurado</span> ");
            }
            // Bling, Omie, Conta Azul, Nuvemshop and Olist Tiny share #modalMarketing, with the
            // provider held in the hidden #mktProvider field. olist uses only the API token group.
            // omie shows key and secret, relabelled App Key and App Secret, with no redirect or
            // reconnect group. The others show client id and secret, redirect and reconnect
            // groups, and nuvemshop relabels the id as App ID. Clicking Omie, for example, leaves
            // only the two relabelled inputs visible.
            WriteLiteral("</div>\n" +
                "        </div>        <div class=\"integration-card\">\n" +
                "            <h3><i class=\"fa fa-shopping-bag\"></i> Bling</h3>\n" +
                "            <p>OAuth compartilhado para pedidos, produtos, estoque, clientes e financeiro.</p>\n" +
                "            <div class=\"integration-actions\"><button class=\"btn btn-sm btn-primary mktConfig\" data-provider=\"bling\">Configurações</button>" +
                "<button type=\"button\" class=\"btn btn-sm btn-outline-primary erpOffline\" data-provider=\"bling\"><i class=\"fa fa-database\"></i> Dados offline</button>");
            // A mktConfig click fetches the provider's saved values from
            // ObterConfigMarketingIntegracao on every open. The modal is shown only when that call
            // returns status true. Reconnect users are applied once the shared user list has
            // settled, so the options exist before values are selected. Saving sends all five
            // fields plus reconnectUsers and reloads after 700 ms.
            if (ViewBag.blingAutenticado)
            {
                // mktLogout posts only the provider. It reloads on status true and otherwise shows
                // the server message, so a failed logout leaves this badge as it is.
                WriteLiteral(" <span class=\"badge bg-success\">Autenticado</span><button class=\"btn btn-sm btn-outline-danger mktLogout\" data-provider=\"bling\">Logout</button> ");
            }
            else
            {
                // mktLogin uses the same placeholder-tab pattern as the Google login.
                // btnLoginMarketingIntegracao must return both status and url. Otherwise the tab
                // is closed and either x.message or a configure-first text is shown.
                WriteLiteral(" <button class=\"btn btn-sm btn-outline-warning mktLogin\" data-provider=\"bling\">Login Bling</button> ");
            }
            // Omie and Olist Tiny have no OAuth step, so their cards show only a configured or
            // not-configured badge. The other cards in this group show an authenticated badge with
            // a login or logout button.
            WriteLiteral("</div>\n" +
                "        </div>\n" +
                "        <div class=\"integration-card\">\n" +
                "            <h3><i class=\"fa fa-briefcase\"></i> Omie</h3>\n" +
                "            <p>App Key e App Secret compartilhados para vendas, CRM, estoque e finanças.</p>\n" +
                "            <div class=\"integration-actions\"><button class=\"btn btn-sm btn-primary mktConfig\" data-provider=\"omie\">Configurações</button>" +
                "<button type=\"button\" class=\"btn btn-sm btn-outline-primary erpOffline\" data-provider=\"omie\"><i class=\"fa fa-database\"></i> Dados offline</button>");
            // omieConfigurado only picks the badge. The Configurações and Dados offline buttons
            // are emitted whatever its value.
            if (ViewBag.omieConfigurado)
            {
                WriteLiteral(" <span class=\"badge bg-success\">Configurado</span> ");
            }
            else
            {
                WriteLiteral(" <span class=\"badge bg-warning\">Não configurado</span> ");
            }
            WriteLiteral("</div>\n" +
                "        </div>\n" +
                "        <div class=\"integration-card\">\n" +
                "            <h3><i class=\"fa fa-money\"></i> Conta Azul</h3>\n" +
                "            <p>OAuth compartilhado para dados financeiros, vendas, pessoas e produtos.</p>\n" +
                "            <div class=\"integration-actions\"><button class=\"btn btn-sm btn-primary mktConfig\" data-provider=\"contaazul\">Configurações</button>" +
                "<button type=\"button\" class=\"btn btn-sm btn-outline-primary erpOffline\" data-provider=\"contaazul\"><i class=\"fa fa-database\"></i> Dados offline</button>");
            // contaAzulAutenticado selects the logout or login pair. Both buttons carry
            // data-provider contaazul, the key the script uses for mktNames lookups and for the
            // provider sent to the server.
            if (ViewBag.contaAzulAutenticado)
            {
                WriteLiteral(" <span class=\"badge bg-success\">Autenticado</span><button class=\"btn btn-sm btn-outline-danger mktLogout\" data-provider=\"contaazul\">Logout</button> ");
            }
            else
            {
                WriteLiteral(" <button class=\"btn btn-sm btn-outline-warning mktLogin\" data-provider=\"contaazul\">Login Conta Azul</button> ");
            }
            WriteLiteral("</div>\n" +
                "        </div>\n" +
                "        <div class=\"integration-card\">\n" +
                "            <h3><i class=\"fa fa-shopping-cart\"></i> Nuvemshop</h3>\n" +
                "            <p>OAuth compartilhado para lojas, pedidos, produtos, clientes e marketing.</p>\n" +
                "            <div class=\"integration-actions\"><button class=\"btn btn-sm btn-primary mktConfig\" data-provider=\"nuvemshop\">Configurações</button>" +
                "<button type=\"button\" class=\"btn btn-sm btn-outline-primary erpOffline\" data-provider=\"nuvemshop\"><i class=\"fa fa-database\"></i> Dados offline</button>");
            // Nuvemshop follows the same OAuth pattern. The redirect help in the shared modal
            // shows the path to register with the provider, including provider=nuvemshop.
            if (ViewBag.nuvemshopAutenticado)
            {
                WriteLiteral(" <span class=\"badge bg-success\">Autenticado</span><button class=\"btn btn-sm btn-outline-danger mktLogout\" data-provider=\"nuvemshop\">Logout</button> ");
            }
            else
            {
                WriteLiteral(" <button class=\"btn btn-sm btn-outline-warning mktLogin\" data-provider=\"nuvemshop\">Login Nuvemshop</button> ");
            }
            WriteLiteral("</div>\n" +
                "        </div>\n" +
                "        <div class=\"integration-card\">\n" +
                "            <h3><i class=\"fa fa-cubes\"></i> Olist Tiny</h3>\n" +
                "            <p>Token compartilhado da API do ERP para pedidos, produtos, estoque e financeiro.</p>\n" +
                "            <div class=\"integration-actions\"><button class=\"btn btn-sm btn-primary mktConfig\" data-provider=\"olist\">Configurações</button>" +
                "<button type=\"button\" class=\"btn btn-sm btn-outline-primary erpOffline\" data-provider=\"olist\"><i class=\"fa fa-database\"></i> Dados offline</button>");
            // olistConfigurado is the last card flag. Every flag from googleAutenticado onward
            // must be set by the controller, or the dynamic if throws.
            if (ViewBag.olistConfigurado)
            {
                WriteLiteral(" <span class=\"badge bg-success\">Configurado</span> ");
            }
            else
            {
                WriteLiteral(" <span class=\"badge bg-warning\">Não configurado</span> ");
            }
            // The marketing modal's hidden mktProvider field scopes saves to the provider last
            // opened. In the offline modal, hidden erpProvider and erpScheduleId scope every
            // schedule call. The day checkboxes use values 0–6 with 0 for Sunday, the cron
            // day-of-week numbering, and Monday to Friday at 02:00 are checked by default. erro
            // shows responseJSON.message or Message, or a generic text when neither exists.
            WriteLiteral("</div>\n" +
                "        </div>\n" +
                "    </div>\n" +
                "</div>\n" +
                "\n" +
                "<div class=\"modal fade\" id=\"modalMarketing\" tabindex=\"-1\"><div class=\"modal-dialog\"><div class=\"modal-content\">" +
                "<div class=\"modal-header\"><h5 class=\"modal-title\" id=\"mktTitle\">Integração</h5><button type=\"button\" class=\"close\" data-dismiss=\"modal\">&times;</button></div>" +
                "<div class=\"modal-body\"><input type=\"hidden\" id=\"mktProvider\" />" +
                "<div id=\"mktClientGroup\" class=\"form-group\"><label id=\"mktClientLabel\">Client ID</label><input id=\"mktClientId\" class=\"form-control\" /></div>" +
                "<div id=\"mktSecretGroup\" class=\"form-group\"><label id=\"mktSecretLabel\">Client Secret</label><input id=\"mktClientSecret\" type=\"password\" class=\"form-control\" /></div>" +
                "<div id=\"mktRedirectGroup\" class=\"form-group\"><label>URL de redirecionamento</label><input id=\"mktRedirectUri\" class=\"form-control\" /><small class=\"text-muted\" id=\"mktRedirectHelp\"></small></div>" +
                "<div id=\"mktTokenGroup\" class=\"form-group\"><label>Token da API</label><input id=\"mktToken\" type=\"password\" class=\"form-control\" /></div>" +
                "<div id=\"mktReconnectGroup\" class=\"form-group reconnect-users-group\"><label>Quem pode reconectar no modo cliente?</label><select id=\"mktReconnectUsers\" class=\"form-control\" multiple></select>" +
                "<small class=\"text-muted\">Pesquise e selecione usuários. No modo administrador, a reconexão permanece disponível para todos os administradores.</small></div></div>" +
                "<div class=\"modal-footer\"><button id=\"saveMarketing\" class=\"btn btn-primary\">Salvar</button></div></div></div></div>\n" +
                "<div class=\"modal fade\" id=\"modalErpOffline\" tabindex=\"-1\"><div class=\"modal-dialog modal-lg\"><div class=\"modal-content\">\n" +
                "    <div class=\"modal-header\"><h5 class=\"modal-title\">Dados offline — <span id=\"erpOfflineTitle\"></span></h5><button type=\"button\" class=\"close\" data-dismiss=\"modal\">&times;</button></div>\n" +
                "    <div class=\"modal-body\"><input type=\"hidden\" id=\"erpProvider\" /><input type=\"hidden\" id=\"erpScheduleId\" />\n" +
                "        <div class=\"form-group\"><label>Sincronizações suportadas</label><div class=\"mb-2\"><button type=\"button\" id=\"erpSelectAll\" class=\"btn btn-sm btn-outline-primary\">Selecionar todos</button> " +
                "<button type=\"button\" id=\"erpClearSelection\" class=\"btn btn-sm btn-outline-secondary\">Limpar seleção</button></div><select id=\"erpEndpoint\" class=\"form-control\" multiple></select>" +
                "<small class=\"text-muted\">Selecione um ou mais endpoints. Cada endpoint terá seu próprio agendamento e uma tabela separada, criada na execução. Horário, dias e parâmetros serão aplicados a todos os selecionados.</small></div>\n" +
                "        <div class=\"form-group\"><label>Tabelas SQLite que serão atualizadas</label><div id=\"erpTablesPreview\" class=\"form-control\" style=\"height:auto;min-height:38px;background:#f8f9fa\"></div></div>\n" +
                "        <div class=\"form-group\"><label>Parâmetros (JSON)</label><textarea id=\"erpParameters\" class=\"form-control\" rows=\"2\">{}</textarea><small id=\"erpParametersHelp\" class=\"text-muted\">Parâmetros opcionais aplicados à consulta.</small></div>\n" +
                "        <div class=\"row\"><div class=\"col-md-4 form-group\"><label>Horário</label><input id=\"erpTime\" type=\"time\" class=\"form-control\" value=\"02:00\" /></div>" +
                "<div class=\"col-md-8 form-group\"><label>Dias</label><div class=\"erp-days\">" +
                "<label><input type=\"checkbox\" value=\"1\" checked> Seg</label><label><input type=\"checkbox\" value=\"2\" checked> Ter</label><label><input type=\"checkbox\" value=\"3\" checked> Qua</label>" +
                "<label><input type=\"checkbox\" value=\"4\" checked> Qui</label><label><input type=\"checkbox\" value=\"5\" checked> Sex</label><label><input type=\"checkbox\" value=\"6\"> Sáb</label>" +
                "<label><input type=\"checkbox\" value=\"0\"> Dom</label></div></div></div>\n" +
                "        <div class=\"d-flex flex-wrap gap-2 mb-3\"><button id=\"saveErpSchedule\" class=\"btn btn-primary mr-2\">Salvar agendamento</button><button id=\"suggestErpRelations\" class=\"btn btn-outline-secondary\">Sugerir relacionamentos</button>" +
                "<button type=\"button\" id=\"runAllErpSchedules\" class=\"btn btn-outline-success ml-2\">Executar todos</button></div>\n" +
                "        <div class=\"table-responsive\"><table class=\"table table-sm\"><thead><tr><th>Endpoint</th><th>Tabela</th><th>Cron</th><th>Status e ações</th></tr></thead><tbody id=\"erpSchedulesBody\"></tbody></table></div>\n" +
                "        <div id=\"erpRelationsPanel\" style=\"display:none\"><h6>Relacionamentos sugeridos</h6><div class=\"table-responsive\"><table class=\"table table-sm table-striped\"><thead><tr><th>Origem / campo</th><th>Destino / campo</th><th>Similaridade dos nomes</th></tr></thead>" +
                "<tbody id=\"erpRelationsBody\"></tbody></table></div><small class=\"text-muted\">Estas sugestões comparam nomes de campos, não comprovam vínculos entre os dados. Não são aplicadas ao dashboard. Para utilizá-las, será necessário implementar uma fonte unificada com junções validadas entre os endpoints.</small></div>\n" +
                "    </div>\n" +
                "</div></div></div>\n" +
                "<div class=\"modal fade\" id=\"modalErpProgress\" tabindex=\"-1\" data-backdrop=\"static\"><div class=\"modal-dialog modal-sm\"><div class=\"modal-content\">\n" +
                "    <div class=\"modal-header\"><h5 class=\"modal-title\">Execução da sincronização</h5><button type=\"button\" class=\"close\">&times;</button></div>\n" +
                "    <div class=\"modal-body\">\n" +
                "        <h6 id=\"erpProgressStatus\">Na fila...</h6>\n" +
                "        <div class=\"progress mb-2\" style=\"height:20px\"><div id=\"erpProgressBar\" class=\"progress-bar progress-bar-striped progress-bar-animated\" style=\"width:0%\">0%</div></div>\n" +
                "        <div id=\"erpProgressEndpoint\" class=\"small mb-1\"></div><div id=\"erpProgressRows\" class=\"small mb-1\"></div>\n" +
                "        <div id=\"erpProgressTime\" class=\"small text-muted\"></div><div id=\"erpProgressError\" class=\"small text-danger mt-2\"></div>\n" +
                "    </div>\n" +
                "    <div class=\"modal-footer\"><button type=\"button\" class=\"btn btn-secondary erp-progress-close\">Fechar</button></div>\n" +
                "</div></div></div>\n" +
                "<div class=\"modal fade\" id=\"modalGoogle\" tabindex=\"-1\"><div class=\"modal-dialog\"><div class=\"modal-content\">" +
                "<div class=\"modal-header\"><h5 class=\"modal-title\">Google Drive</h5><button type=\"button\" class=\"close\" data-dismiss=\"modal\">&times;</button></div>" +
                "<div class=\"modal-body\"><div class=\"form-group\"><label>Client ID</label><input id=\"googleClientId\" class=\"form-control\" /></div>" +
                "<div class=\"form-group\"><label>Client Secret</label><input id=\"googleClientSecret\" type=\"password\" class=\"form-control\" /></div>" +
                "<div class=\"form-group\"><label>URL de redirecionamento</label><input id=\"googleUrlRedirect\" class=\"form-control\" /></div>" +
                "<div class=\"form-group reconnect-users-group\"><label>Quem pode reconectar no modo cliente?</label><select id=\"googleReconnectUsers\" class=\"form-control\" multiple></select>" +
                "<small class=\"text-muted\">Pesquise e selecione usuários. No modo administrador, a reconexão permanece disponível para todos os administradores.</small></div></div>" +
                "<div class=\"modal-footer\"><button id=\"saveGoogle\" class=\"btn btn-primary\">Salvar</button></div></div></div></div>\n" +
                "<div class=\"modal fade\" id=\"modalBeltaro\" tabindex=\"-1\"><div class=\"modal-dialog\"><div class=\"modal-content\">" +
                "<div class=\"modal-header\"><h5 class=\"modal-title\">Beltaro – Fendatra</h5><button type=\"button\" class=\"close\" data-dismiss=\"modal\">&times;</button></div>" +
                "<div class=\"modal-body\"><div class=\"form-group\"><label>Endpoint</label><input id=\"beltaroEndpoint\" class=\"form-control\" placeholder=\"https://webapi.fendatra.com.br/1.0/api/integracao\" /></div>" +
                "<div class=\"form-row\"><div class=\"form-group col-md-6\"><label>Usuário</label><input id=\"beltaroUsuario\" class=\"form-control\" placeholder=\"beltaro_export\" /></div>" +
                "<div class=\"form-group col-md-6\"><label>Senha</label><input id=\"beltaroSenha\" type=\"password\" class=\"form-control\" placeholder=\"beltaro_export\" /></div></div>" +
                "<div class=\"form-group\"><label>Portal</label><input id=\"beltaroPortal\" class=\"form-control\" /></div>" +
                "<div class=\"form-group\"><label>Chave</label><input id=\"beltaroChave\" type=\"password\" class=\"form-control\" /></div>" +
                "<div class=\"form-group\"><label>Grupo (opcional)</label><input id=\"beltaroGrupo\" class=\"form-control\" /></div></div>" +
                "<div class=\"modal-footer\"><button id=\"saveBeltaro\" class=\"btn btn-primary\">Salvar</button></div></div></div></div>\n" +
                "<div class=\"modal fade\" id=\"modalMicrosoft\" tabindex=\"-1\"><div class=\"modal-dialog\"><div class=\"modal-content\">" +
                "<div class=\"modal-header\"><h5 class=\"modal-title\" id=\"microsoftTitle\">Integração Microsoft</h5><button type=\"button\" class=\"close\" data-dismiss=\"modal\">&times;</button></div>" +
                "<div class=\"modal-body\"><input type=\"hidden\" id=\"msProvider\" />" +
                "<div class=\"form-group\"><label>Tenant ID</label><input id=\"msTenantId\" class=\"form-control\" /></div>" +
                "<div class=\"form-group\"><label>Client ID</label><input id=\"msClientId\" class=\"form-control\" /></div>" +
                "<div class=\"form-group\"><label>Client Secret</label><input id=\"msClientSecret\" type=\"password\" class=\"form-control\" /></div>" +
                "<div id=\"msSiteGroup\" class=\"form-group\"><label>Site ID</label><input id=\"msSiteId\" class=\"form-control\" /></div>" +
                "<div class=\"form-group\"><label>Drive ID / Biblioteca</label><input id=\"msDriveId\" class=\"form-control\" /></div></div>" +
                "<div class=\"modal-footer\"><button id=\"saveMicrosoft\" class=\"btn btn-primary\">Salvar</button></div></div></div></div>\n" +
                "<div class=\"modal fade\" id=\"modalODP\" tabindex=\"-1\"><div class=\"modal-dialog\"><div class=\"modal-content\">" +
                "<div class=\"modal-header\"><h5 class=\"modal-title\">OneDrive Pessoal</h5><button type=\"button\" class=\"close\" data-dismiss=\"modal\">&times;</button></div>" +
                "<div class=\"modal-body\"><div class=\"form-group\"><label>Client ID</label><input id=\"odpClientId\" class=\"form-control\" /></div>" +
                "<div class=\"form-group\"><label>Client Secret</label><input id=\"odpClientSecret\" type=\"password\" class=\"form-control\" /></div>" +
                "<div class=\"form-group\"><label>URL de redirecionamento</label><input id=\"odpRedirectUri\" class=\"form-control\" /></div></div>" +
                "<div class=\"modal-footer\"><button id=\"saveODP\" class=\"btn btn-primary\">Salvar</button></div></div></div></div>\n" +
                "\n" +
                "<script>\n" +
                "function erro(xhr) { swal(\"Erro\", (xhr.responseJSON && (xhr.responseJSON.message || xhr.responseJSON.Message)) || \"Não foi possível concluir a operação.\", \"error\"); }\n" +
                "function abrirAbaLogin() {\n" +
                "    var aba = window.open('', '_blank');\n" +
                "    if (!aba) {\n" +
                "        swal('Atenção', 'Permita pop-ups para abrir o login em outra aba.', 'warning');\n" +
                "        return null;\n" +
                "    }\n" +
                "    aba.opener = null;\n" +
                "    aba.document.title = 'Autenticação';\n" +
                "    aba.document.body.innerHTML = '<p style=\"font-family:Segoe UI,Arial,sans-serif;padding:24px;color:#52616b\">Abrindo autenticação...</p>';\n" +
                "    return aba;\n" +
                "}\n" +
                "function carregarLoginNaAba(aba, url) {\n" +
                "    if (!url) { if (aba && !aba.closed) aba.close(); return false; }\n" +
                "    aba.location.replace(url);\n" +
                "    return true;\n" +
                "}\n" +
                "function fecharAbaLogin(aba) { if (aba && !aba.closed) aba.close(); }\n" +
                "$(function () {\n" +
                "    // Segredos ficam mascarados por padrão e podem ser exibidos somente sob demanda.\n" +
                "    $('#modalMarketing,#modalGoogle,#modalBeltaro,#modalMicrosoft,#modalODP').find('input[type=\"password\"]').each(function () {\n" +
                "        var $input = $(this);\n" +
                "        if ($input.parent().hasClass('secret-input-wrap')) return;\n" +
                "        $input.wrap('<div class=\"input-group secret-input-wrap\"></div>');\n" +
                "        var $button = $('<button type=\"button\" class=\"btn btn-outline-secondary toggle-secret\" title=\"Mostrar\" aria-label=\"Mostrar conteúdo\"><i class=\"fa fa-eye\" aria-hidden=\"true\"></i></button>');\n" +
                "        $input.after($('<div class=\"input-group-append\"></div>').append($button));\n" +
                "    });\n" +
                "    $(document).on('click', '.toggle-secret', function () {\n" +
                "        var $button = $(this), $input = $button.closest('.secret-input-wrap').find('input').first();\n" +
                "        var mostrar = $input.attr('type') === 'password';\n" +
                "        $input.attr('type', mostrar ? 'text' : 'password');\n" +
                "        $button.attr({ title: mostrar ? 'Ocultar' : 'Mostrar', 'aria-label': mostrar ? 'Ocultar conteúdo' : 'Mostrar conteúdo' });\n" +
                "        $button.find('i').toggleClass('fa-eye', !mostrar).toggleClass('fa-eye-slash', mostrar);\n" +
                "    });\n" +
                "    $('#modalMarketing,#modalGoogle,#modalBeltaro,#modalMicrosoft,#modalODP').on('hidden.bs.modal', function () {\n" +
                "        $(this).find('.secret-input-wrap input').attr('type', 'password');\n" +
                "        $(this).find('.toggle-secret').attr({ title: 'Mostrar', 'aria-label': 'Mostrar conteúdo' }).find('i').removeClass('fa-eye-slash').addClass('fa-eye');\n" +
                "    });\n" +
                "    window.addEventListener('storage', function(event) {\n" +
                "        if (event.key === 'mybi-oauth-complete' && event.newValue) location.reload();\n" +
                "    });\n" +
                "    function setReconnectUsers(selector, values) { $(selector).val(values || []).trigger('change'); }\n" +
                "    var reconnectUsersReady = $.ajax({ type:'GET', url:'/Conexoes/ObterUsuariosReconexao' }).done(function(x) {\n" +
                "        if (!x.status) return;\n" +
                "        var options = (x.users || []).map(function(user) { return $('<option>').val(user.value).text(user.text); });\n" +
                "        $('#mktReconnectUsers,#googleReconnectUsers').each(function() {\n" +
                "            var select = $(this); select.empty(); options.forEach(function(option) { select.append(option.clone()); });\n" +
                "        });\n" +
                "        $('#mktReconnectUsers').select2({ width:'100%', dropdownParent:$('#modalMarketing'), placeholder:'Selecione ou pesquise usuários', closeOnSelect:false });\n" +
                "        $('#googleReconnectUsers').select2({ width:'100%', dropdownParent:$('#modalGoogle'), placeholder:'Selecione ou pesquise usuários', closeOnSelect:false });\n" +
                "    }).fail(erro);\n" +
                "\n" +
                "    var mktNames = { bling:'Bling', omie:'Omie', contaazul:'Conta Azul', nuvemshop:'Nuvemshop', olist:'Olist Tiny', cobli:'Cobli' };\n" +
                "    var erpEndpoints = [], erpSchedules = [], erpStatusTimer = null, erpProgressScheduleId = '';\n" +
                "    function erpDate(value){if(!value)return '';var date=new Date(value);return isNaN(date.getTime())?value:date.toLocaleString('pt-BR');}\n" +
                "    function erpEndpointLabel(key){var endpoint=erpEndpoints.find(function(x){return x.key===key;});return endpoint?endpoint.label:key;}\n" +
                "    function erpBusy(s){return s.syncStatus==='queued'||s.syncStatus==='running';}\n" +
                "    var erpRunningAll = false;\n" +
                "    $('#runAllErpSchedules').on('click', async function() {\n" +
                "        if (erpRunningAll) return;\n" +
                "        var provider = $('#erpProvider').val();\n" +
                "        var pending = erpSchedules.filter(function(s){return s.provider === provider && !erpBusy(s);});\n" +
                "        if (!pending.length) {\n" +
                "            swal('Informação', 'Não há agendamentos disponíveis para executar. Salve os agendamentos ou aguarde os que já estão em execução.', 'info');\n" +
                "            return;\n" +
                "        }\n" +
                "        erpRunningAll = true;\n" +
                "        var button = $(this).prop('disabled', true), sent = 0, failed = 0;\n" +
                "        try {\n" +
                "            for (var i = 0; i < pending.length; i++) {\n" +
                "                var schedule = pending[i];\n" +
                "                button.text('Enviando ' + (i + 1) + ' de ' + pending.length + '…');\n" +
                "                schedule.syncStatus = 'queued';\n" +
                "                renderErpSchedules();\n" +
                "                try {\n" +
                "                    var result = await $.ajax({type:'POST', url:'/Conexoes/ExecutarAgoraErpOffline', contentType:'application/json', data:JSON.stringify({id:schedule.id}), timeout:30000});\n" +
                "                    if (result.status) sent++; else failed++;\n" +
                "                } catch (_) { failed++; }\n" +
                "            }\n" +
                "            refreshErpStatuses();\n" +
                "            swal(failed ? 'Atenção' : 'Execuções solicitadas', sent + ' agendamento(s) enviado(s) para a fila.' + (failed ? ' Não foi possível confirmar ' + failed + ' envio(s). Confira os status antes de tentar novamente.' : ' Acompanhe a execução na lista abaixo.'), failed ? 'warning' : 'success');\n" +
                "        } finally {\n" +
                "            erpRunningAll = false;\n" +
                "            button.prop('disabled', false).text('Executar todos');\n" +
                "        }\n" +
                "    });\n" +
                "    function updateProgressModal(s){\n" +
                "        if(!s)return; var total=s.totalEndpoints||((s.endpointKeys||[]).length)||1, done=s.completedEndpoints||0;\n" +
                "        var percent=s.syncStatus==='completed'?100:Math.min(100,Math.round(done*100/total));\n" +
                "        var title=s.syncStatus==='queued'?'Na fila...':s.syncStatus==='running'?'Executando...':s.syncStatus==='completed'?'Concluído':s.syncStatus==='failed'?'Falha na execução':'Aguardando execução';\n" +
                "        $('#erpProgressStatus').text(title); $('#erpProgressBar').css('width',percent+'%').text(percent+'%').toggleClass('progress-bar-animated',erpBusy(s)).toggleClass('bg-success',s.syncStatus==='completed').toggleClass('bg-danger',s.syncStatus==='failed');\n" +
                "        $('#erpProgressEndpoint').text(s.currentEndpoint?'Endpoint: '+erpEndpointLabel(s.currentEndpoint)+' ('+done+' de '+total+')':'Progresso: '+done+' de '+total+' endpoints');\n" +
                "        $('#erpProgressRows').text('Registros processados: '+(s.rowCount||0));\n" +
                "        $('#erpProgressTime').text(s.syncStatus==='completed'?'Finalizado em: '+erpDate(s.finishedAt):s.syncStatus==='failed'?'Interrompido em: '+erpDate(s.finishedAt):s.startedAt?'Iniciado em: '+erpDate(s.startedAt):s.queuedAt?'Enfileirado em: '+erpDate(s.queuedAt):'');\n" +
                "        $('#erpProgressError').text(s.lastError||'');\n" +
                "    }\n" +
                "    $('#modalErpOffline .close').removeAttr('data-dismiss').on('click',function(e){\n" +
                "        e.preventDefault(); e.stopPropagation(); clearTimeout(erpStatusTimer);\n" +
                "        var element = document.getElementById('modalErpOffline');\n" +
                "        var instance = window.bootstrap && bootstrap.Modal && bootstrap.Modal.getInstance ? bootstrap.Modal.getInstance(element) : null;\n" +
                "        if(instance) instance.hide(); else $(element).modal('hide');\n" +
                "    });\n" +
                "    $('#modalErpProgress .close,.erp-progress-close').on('click',function(e){e.preventDefault();$('#modalErpProgress').modal('hide');});\n" +
                "    $('#modalErpProgress').on('hidden.bs.modal',function(){if($('#modalErpOffline').hasClass('show'))$('body').addClass('modal-open');});\n" +
                "    function renderErpSchedules() {\n" +
                "        var body=$('#erpSchedulesBody').empty();\n" +
                "        erpSchedules.forEach(function(s){ var keys=(s.endpointKeys&&s.endpointKeys.length?s.endpointKeys:[s.endpointKey]); var labels=keys.map(erpEndpointLabel); " +
                "var tables=keys.map(function(k){return 'erp_'+s.provider+'_'+k;}); var tr=$('<tr>'); tr.append($('<td>').text(labels.join(', '))); tr.append($('<td>').text(tables.join(', '))); tr.append($('<td>').text(s.cron)); " +
                "var actions=$('<td>'); var runText=s.syncStatus==='queued'?'Na fila...':s.syncStatus==='running'?'Executando...':'Executar agora'; " +
                "actions.append($('<button type=\"button\" class=\"btn btn-sm btn-link text-success\">').text(runText).prop('disabled',erpBusy(s)).click(function(){runErpSchedule(s);})); " +
                "actions.append($('<button type=\"button\" class=\"btn btn-sm btn-link\">Editar</button>').prop('disabled',erpBusy(s)).click(function(){editErpSchedule(s);})); " +
                "actions.append($('<button type=\"button\" class=\"btn btn-sm btn-link text-danger\">Excluir</button>').prop('disabled',erpBusy(s)).click(function(){deleteErpSchedule(s);})); " +
                "var status=s.syncStatus==='failed'?'Erro: '+(s.lastError||'falha na execução'):s.lastSuccessAt?'Última execução: '+erpDate(s.lastSuccessAt)+' • '+(s.rowCount||0)+' registros':'Ainda não executado'; " +
                "actions.append($('<small class=\"d-block mt-1\">').addClass(s.syncStatus==='failed'?'text-danger':'text-muted').text(status)); tr.append(actions); body.append(tr); });\n" +
                "    }\n" +
                "    function refreshErpStatuses(){\n" +
                "        clearTimeout(erpStatusTimer); var provider=$('#erpProvider').val(); if(!provider||!$('#modalErpOffline').hasClass('show'))return;\n" +
                "        $.get('/Conexoes/StatusAgendamentosErpOffline',{provider:provider}).done(function(x){if(x.status){(x.statuses||[]).forEach(function(status){var schedule=erpSchedules.find(function(s){return s.id===status.scheduleId;});if(schedule)Object.assign(schedule,status);});" +
                "renderErpSchedules();if(erpProgressScheduleId)updateProgressModal(erpSchedules.find(function(s){return s.id===erpProgressScheduleId;}));}})" +
                ".always(function(){if($('#modalErpOffline').hasClass('show'))erpStatusTimer=setTimeout(refreshErpStatuses,2000);});\n" +
                "    }\n" +
                "    function editErpSchedule(s) { $('#erpScheduleId').val(s.id||''); $('#erpEndpoint').val(s.endpointKeys&&s.endpointKeys.length?s.endpointKeys:[s.endpointKey]).trigger('change'); $('#erpParameters').val(s.parametersJson||'{}'); " +
                "var p=(s.cron||'0 2 * * 1,2,3,4,5').split(/\\s+/); $('#erpTime').val(('0'+p[1]).slice(-2)+':'+('0'+p[0]).slice(-2)); var days=p[4]==='*'?['0','1','2','3','4','5','6']:p[4].split(','); " +
                "$('.erp-days input').prop('checked',false).each(function(){this.checked=days.indexOf(this.value)>=0;}); }\n" +
                "    var erpCatalogLoading = false;\n" +
                "    function loadErp(provider, editId) {\n" +
                "        if (erpCatalogLoading) return;\n" +
                "        erpCatalogLoading = true;\n" +
                "        var buttons = $('.erpOffline');\n" +
                "        buttons.prop('disabled', true).attr('aria-busy', 'true');\n" +
                "        var modal = $('#modalErpOffline'), body = modal.find('.modal-body');\n" +
                "        var content = body.children().not('#erpEndpointsLoading');\n" +
                "        var visible = content.filter(function(){ return $(this).css('display') !== 'none'; });\n" +
                "        content.hide();\n" +
                "        var loading = $('#erpEndpointsLoading');\n" +
                "        if (!loading.length) loading = $('<div id=\"erpEndpointsLoading\" role=\"status\" aria-live=\"polite\" class=\"text-center p-4\"><i class=\"fa fa-spinner fa-spin\" aria-hidden=\"true\"></i> Carregando endpoints… Aguarde.</div>').prependTo(body);\n" +
                "        loading.show();\n" +
                "        modal.modal('show');\n" +
                "        $.ajax({url:'/Conexoes/ListarEndpointsErp',data:{provider:provider},timeout:120000}).done(function(x){\n" +
                "            if(!x.status){ swal('Erro',x.message,'error'); return; }\n" +
                "            erpEndpoints=x.endpoints||[]; erpSchedules=x.schedules||[];\n" +
                "            var select=$('#erpEndpoint');\n" +
                "            if(select.hasClass('select2-hidden-accessible'))select.select2('destroy');\n" +
                "            select.empty().append(erpEndpoints.map(function(e){return $('<option>').val(e.key).text(e.label+' — '+e.resource+(e.selector?' / '+e.selector:''));}));\n" +
                "            renderErpEndpointPicker();\n" +
                "            $('#erpScheduleId').val(''); select.val(null).trigger('change'); renderErpSchedules();\n" +
                "            if(editId){var saved=erpSchedules.find(function(s){return s.id===editId;});if(saved)editErpSchedule(saved);}\n" +
                "            setTimeout(refreshErpStatuses,500);\n" +
                "        }).fail(erro).always(function(){\n" +
                "            erpCatalogLoading=false;\n" +
                "            buttons.prop('disabled',false).removeAttr('aria-busy');\n" +
                "            loading.hide(); visible.show();\n" +
                "            $('#erpRelationsPanel').hide();\n" +
                "        });\n" +
                "    }\n" +
                "    $('.erpOffline').click(function(){ var p=$(this).data('provider'); $('#erpProvider').val(p); $('#erpOfflineTitle').text(p==='beltaro'?'Beltaro Fendatra':mktNames[p]); " +
                "var help=p==='beltaro'?'No Beltaro, cnpjEmp e timestamp podem ser informados aqui.':p==='bling'?'Exemplo somente para Pedidos de venda do Bling: {\"dataInicial\":\"2026-01-01\"}. Este JSON é aplicado a todos os endpoints selecionados; não use o exemplo junto com endpoints que não aceitem esse parâmetro.':'Parâmetros opcionais em JSON aplicados a todos os endpoints selecionados.'; " +
                "$('#erpParametersHelp').text(help); loadErp(p); });\n" +
                "    $('#erpEndpoint').change(function(){ var keys=$(this).val()||[], provider=$('#erpProvider').val(); $('#erpTablesPreview').text(keys.length?keys.map(function(k){return 'erp_'+provider+'_'+k;}).join(' • '):'Selecione ao menos um endpoint'); });\n" +
                "    $(document).ajaxSuccess(function(event, xhr, settings, data) {\n" +
                "        if ((settings.url || '').indexOf('/Conexoes/ListarEndpointsErp') !== 0) return;\n" +
                "        var warning = $('#erpCatalogWarning');\n" +
                "        if (!warning.length) warning = $('<div id=\"erpCatalogWarning\" role=\"alert\" class=\"alert alert-warning\">').insertBefore($('#erpEndpoint').closest('.form-group'));\n" +
                "        warning.text(data && data.warning || '').toggle(!!(data && data.warning));\n" +
                "    });\n" +
                "    function renderErpEndpointPicker() {\n" +
                "        $('#erpEndpointPicker').remove();\n" +
                "        var select = $('#erpEndpoint').hide();\n" +
                "        var picker = $('<details id=\"erpEndpointPicker\" class=\"erp-endpoint-picker\">');\n" +
                "        picker.append($('<summary>').text('Selecione um ou mais endpoints'));\n" +
                "        var options = $('<div class=\"erp-endpoint-options\">').appendTo(picker);\n" +
                "        select.find('option').each(function() {\n" +
                "            var option = this;\n" +
                "            var check = $('<input type=\"checkbox\">').val(option.value).prop('checked', option.selected);\n" +
                "            check.on('change', function() { option.selected = this.checked; select.trigger('change'); });\n" +
                "            $('<label>').append(check, $('<span>').text(option.textContent)).appendTo(options);\n" +
                "        });\n" +
                "        if (!select.find('option').length) options.text('Nenhum endpoint disponível.');\n" +
                "        picker.insertAfter(select);\n" +
                "    }\n" +
                "    var erpParameterRequest = 0;\n" +
                "    $('#erpEndpoint').on('change', function() {\n" +
                "        var generation = ++erpParameterRequest, keys = $(this).val() || [];\n" +
                "        var panel = $('#erpRequiredParameters');\n" +
                "        if (!panel.length) panel = $('<div id=\"erpRequiredParameters\" class=\"small mt-2\">').insertAfter('#erpParameters');\n" +
                "        panel.empty();\n" +
                "        if (keys.length !== 1) { panel.text('Para consultar os parâmetros obrigatórios, selecione ou edite um endpoint por vez.'); return; }\n" +
                "        panel.text('Consultando parâmetros obrigatórios…');\n" +
                "        $.get('/Conexoes/ParametrosObrigatoriosErp', {provider:$('#erpProvider').val(), key:keys[0]}).done(function(result) {\n" +
                "            if (generation !== erpParameterRequest) return;\n" +
                "            panel.empty();\n" +
                "            if (!result.status) { panel.text('Parâmetros não disponíveis neste catálogo. Consulte a documentação do endpoint.'); return; }\n" +
                "            var parameters = result.parameters || [];\n" +
                "            if (!parameters.length) { panel.text('Nenhum parâmetro obrigatório informado na documentação deste endpoint.'); return; }\n" +
                "            panel.append($('<strong>').text('Obrigatórios (documentação Conta Azul):'));\n" +
                "            parameters.forEach(function(p) { panel.append($('<div>').text(p.name + ' — ' + (p.format || p.type || '') + (p.example != null ? ' | Exemplo: ' + JSON.stringify(p.example) : ''))); });\n" +
                "            $('<button type=\"button\" class=\"btn btn-sm btn-outline-secondary mt-1\">Preencher campos obrigatórios</button>').appendTo(panel).click(function() {\n" +
                "                try {\n" +
                "                    var values = JSON.parse($('#erpParameters').val() || '{}');\n" +
                "                    if (!values || Array.isArray(values) || typeof values !== 'object') throw new Error();\n" +
                "                    parameters.forEach(function(p) { if (!Object.prototype.hasOwnProperty.call(values, p.name)) values[p.name] = p.name === 'pagina' ? 1 : p.name === 'tamanho_pagina' ? 100 : ''; });\n" +
                "                    $('#erpParameters').val(JSON.stringify(values, null, 2));\n" +
                "                } catch (_) { swal('Atenção', 'Corrija o JSON antes de adicionar os campos obrigatórios.', 'warning'); }\n" +
                "            });\n" +
                "            panel.append($('<div>').text('Preencha os campos vazios antes de salvar. Valores existentes são preservados; exemplos não são aplicados automaticamente.'));\n" +
                "        }).fail(function() { if (generation === erpParameterRequest) panel.text('Não foi possível consultar os parâmetros agora.'); });\n" +
                "    });\n" +
                "    $('#erpEndpoint').on('change', function() {\n" +
                "        var keys = $(this).val() || [];\n" +
                "        $('#erpEndpointPicker summary').text(keys.length ? keys.length + ' endpoint(s) selecionado(s)' : 'Selecione um ou mais endpoints');\n" +
                "        $('#erpEndpointPicker input').each(function() { this.checked = keys.indexOf(this.value) >= 0; });\n" +
                "    });\n" +
                "    $(document).on('click', function(event) { if (!$(event.target).closest('#erpEndpointPicker').length) $('#erpEndpointPicker').prop('open', false); });\n" +
                "    $(document).on('keydown', '#erpEndpointPicker', function(event) { if (event.key === 'Escape') { $(this).prop('open', false).find('summary').trigger('focus'); } });\n" +
                "    $('#erpSelectAll').click(function(){ $('#erpEndpoint').val($('#erpEndpoint option').map(function(){return this.value;}).get()).trigger('change'); });\n" +
                "    $('#erpClearSelection').click(function(){ $('#erpEndpoint').val([]).trigger('change'); });\n" +
                "    function erpPayload(){ var time=($('#erpTime').val()||'02:00').split(':'), days=$('.erp-days input:checked').map(function(){return this.value;}).get(), keys=$('#erpEndpoint').val()||[]; " +
                "return {id:$('#erpScheduleId').val(),provider:$('#erpProvider').val(),endpointKey:keys[0]||'',endpointKeys:keys,parametersJson:$('#erpParameters').val()||'{}',cron:parseInt(time[1],10)+' '+parseInt(time[0],10)+' * * '+days.join(','),active:true}; }\n" +
                "    $('#saveErpSchedule').click(function(){ $.ajax({type:'POST',url:'/Conexoes/SalvarAgendamentoErpOffline',contentType:'application/json',data:JSON.stringify(erpPayload())})" +
                ".done(function(x){if(x.status){swal('Sucesso',x.message,'success');loadErp($('#erpProvider').val(),x.id);}else swal('Erro',x.message,'error');}).fail(erro); });\n" +
                "    function runErpSchedule(s){erpProgressScheduleId=s.id;s.syncStatus='queued';s.queuedAt=new Date().toISOString();s.completedEndpoints=0;s.rowCount=0;s.lastError='';renderErpSchedules();updateProgressModal(s);$('#modalErpProgress').modal('show');" +
                "$.ajax({type:'POST',url:'/Conexoes/ExecutarAgoraErpOffline',contentType:'application/json',data:JSON.stringify({id:s.id})})" +
                ".done(function(x){if(x.status){refreshErpStatuses();}else{s.syncStatus='failed';s.lastError=x.message||'Não foi possível iniciar.';s.finishedAt=new Date().toISOString();renderErpSchedules();updateProgressModal(s);}})" +
                ".fail(function(xhr){s.syncStatus='failed';s.lastError=(xhr.responseJSON&&(xhr.responseJSON.message||xhr.responseJSON.Message))||'Não foi possível iniciar.';s.finishedAt=new Date().toISOString();renderErpSchedules();updateProgressModal(s);});}\n" +
                "    function deleteErpSchedule(s){ $.ajax({type:'POST',url:'/Conexoes/ExcluirAgendamentoErpOffline',contentType:'application/json',data:JSON.stringify(s)}).done(function(x){if(x.status)loadErp($('#erpProvider').val());else swal('Erro',x.message,'error');}).fail(erro); }\n" +
                "    $('#suggestErpRelations').click(function(){\n" +
                "        var button=$(this); if(button.prop('disabled'))return;\n" +
                "        button.prop('disabled',true).text('Analisando relacionamentos…');\n" +
                "        var panel=$('#erpRelationsPanel').show(), body=$('#erpRelationsBody').empty();\n" +
                "        function message(text){body.empty().append($('<tr>').append($('<td colspan=\"3\">').text(text)));}\n" +
                "        message('Analisando as tabelas da integração. Aguarde…');\n" +
                "        panel[0].scrollIntoView({behavior:'smooth',block:'nearest'});\n" +
                "        $.ajax({url:'/Conexoes/SugerirRelacionamentosErpOffline',data:{provider:$('#erpProvider').val()},timeout:60000}).done(function(x){\n" +
                "            if(!x.status){message(x.message||'Não foi possível analisar as tabelas.');return;}\n" +
                "            var relations=x.relationships||[]; body.empty();\n" +
                "            function relationCell(table, column) {\n" +
                "                var endpoint = erpEndpoints.find(function(e){return 'erp_' + $('#erpProvider').val() + '_' + e.key === table;});\n" +
                "                var label = endpoint ? endpoint.label : table;\n" +
                "                var field = column === 'id' ? 'Identificador (id)' : column.replace(/_/g, ' ');\n" +
                "                return $('<td>').attr('title', table + '.' + column)\n" +
                "                    .append($('<strong class=\"d-block\">').text(label), $('<small class=\"d-block text-muted\">').text(field));\n" +
                "            }\n" +
                "            relations.forEach(function(r){body.append($('<tr>').append(relationCell(r.leftTable,r.leftColumn),relationCell(r.rightTable,r.rightColumn),$('<td>').text(r.confidence+'/100')));});\n" +
                "            if(!relations.length)message('Análise concluída: nenhum relacionamento sugerido. Mesmo com dados, as tabelas podem não ter campos compatíveis com os critérios de identificação.');\n" +
                "            panel.find('h6').text('Relacionamentos sugeridos ('+relations.length+')');\n" +
                "            panel[0].scrollIntoView({behavior:'smooth',block:'nearest'});\n" +
                "        }).fail(function(){message('Não foi possível concluir a análise. Tente novamente.');}).always(function(){button.prop('disabled',false).text('Sugerir relacionamentos');});\n" +
                "    });\n" +
                "    $('.mktConfig').click(function(){\n" +
                "        var provider=$(this).data('provider'); $('#mktProvider').val(provider); $('#mktTitle').text(mktNames[provider]);\n" +
                "        var usesApiKey=provider==='olist'||provider==='cobli', isOmie=provider==='omie';\n" +
                "        $('#mktClientGroup,#mktSecretGroup').toggle(!usesApiKey); $('#mktRedirectGroup').toggle(!usesApiKey && !isOmie); $('#mktTokenGroup').toggle(usesApiKey);\n" +
                "        $('#mktTokenGroup label').text(provider==='cobli'?'Chave API':'Token da API');\n" +
                "        $('#mktReconnectGroup').toggle(!usesApiKey && !isOmie);\n" +
                "        $('#mktClientLabel').text(isOmie?'App Key':(provider==='nuvemshop'?'App ID':'Client ID')); $('#mktSecretLabel').text(isOmie?'App Secret':'Client Secret');\n" +
                "        $('#mktRedirectHelp').text('Cadastre no provedor: /MarketingIntegrationRedirectCode?provider='+provider);\n" +
                "        $.ajax({type:'POST',url:'/Conexoes/ObterConfigMarketingIntegracao',contentType:'application/json',data:JSON.stringify({provider:provider})}).done(function(x){\n" +
                "            if(!x.status){ swal('Erro',x.message,'error'); return; } $('#mktClientId').val(x.clientId||''); $('#mktClientSecret').val(x.clientSecret||''); $('#mktRedirectUri').val(x.redirectUri||''); $('#mktToken').val(x.token||''); " +
                "reconnectUsersReady.always(function(){ setReconnectUsers('#mktReconnectUsers',x.reconnectUsers); }); $('#modalMarketing').modal('show');\n" +
                "        }).fail(erro);\n" +
                "    });\n" +
                "    $('#saveMarketing').click(function(){ var provider=$('#mktProvider').val(); $.ajax({type:'POST',url:'/Conexoes/SalvarConfigMarketingIntegracao',contentType:'application/json'," +
                "data:JSON.stringify({provider:provider,clientId:$('#mktClientId').val(),clientSecret:$('#mktClientSecret').val(),redirectUri:$('#mktRedirectUri').val(),token:$('#mktToken').val(),reconnectUsers:$('#mktReconnectUsers').val()||[]})})" +
                ".done(function(x){ if(x.status){swal('Sucesso','Configuração salva.','success');$('#modalMarketing').modal('hide');setTimeout(function(){location.reload();},700);}else swal('Erro',x.message,'error'); }).fail(erro); });\n" +
                "    $('.mktLogin').click(function(){ var provider=$(this).data('provider'), aba=abrirAbaLogin(); if(!aba)return; $.ajax({type:'POST',url:'/Conexoes/btnLoginMarketingIntegracao',contentType:'application/json',data:JSON.stringify({provider:provider})})" +
                ".done(function(x){if(x.status&&x.url)carregarLoginNaAba(aba,x.url);else{fecharAbaLogin(aba);swal('Erro',x.message||'Configure a integração primeiro.','error');}}).fail(function(xhr){fecharAbaLogin(aba);erro(xhr);}); });\n" +
                "    $('.mktLogout').click(function(){ var provider=$(this).data('provider'); $.ajax({type:'POST',url:'/Conexoes/btnLogoutMarketingIntegracao',contentType:'application/json',data:JSON.stringify({provider:provider})})" +
                ".done(function(x){if(x.status)location.reload();else swal('Erro',x.message,'error');}).fail(erro); });\n" +
                "    if(new URLSearchParams(location.search).get('status')==='success') swal('Sucesso','Autenticação concluída.','success');\n" +
                "    $.post('/Conexoes/ObterConfigBeltaro').done(function(x){ $('#beltaroEndpoint').val(x.endpoint || 'https://webapi.fendatra.com.br/1.0/api/integracao'); $('#beltaroUsuario').val(x.usuario || 'beltaro_export'); $('#beltaroSenha').val(x.senha || 'beltaro_export'); " +
                "$('#beltaroPortal').val(x.portal); $('#beltaroChave').val(x.chave); $('#beltaroGrupo').val(x.grupo); });\n" +
                "    $('#saveBeltaro').click(function(){ $.ajax({type:'POST',url:'/Conexoes/SalvarConfigBeltaro',contentType:'application/json'," +
                "data:JSON.stringify({endpoint:$('#beltaroEndpoint').val(),usuario:$('#beltaroUsuario').val(),senha:$('#beltaroSenha').val(),portal:$('#beltaroPortal').val(),chave:$('#beltaroChave').val(),grupo:$('#beltaroGrupo').val()})})" +
                ".done(function(x){ if(x.status){ swal('Sucesso','Configuração Beltaro salva.','success'); $('#modalBeltaro').modal('hide'); setTimeout(function(){location.reload();},700); } else swal('Erro',x.message,'error'); }).fail(erro); });\n" +
                "    $.post('/Conexoes/ObterConfiguracoesGoogleDrive').done(function(x){ $('#googleClientId').val(x.googleClientId); $('#googleClientSecret').val(x.googleClientSecret); $('#googleUrlRedirect').val(x.googleUrlRedirect); " +
                "reconnectUsersReady.always(function(){ setReconnectUsers('#googleReconnectUsers',x.reconnectUsers); }); });\n" +
                "    $.post('/Conexoes/ObterConfigOneDrivePersonal').done(function(x){ $('#odpClientId').val(x.clientId); $('#odpClientSecret').val(x.clientSecret); $('#odpRedirectUri').val(x.redirectUri); });\n" +
                "    $('#saveGoogle').click(function(){ $.ajax({type:'POST',url:'/Conexoes/SalvarConfigGoogle',contentType:'application/json'," +
                "data:JSON.stringify({googleClientId:$('#googleClientId').val(),googleClientSecret:$('#googleClientSecret').val(),googleUrlRedirect:$('#googleUrlRedirect').val(),reconnectUsers:$('#googleReconnectUsers').val()||[]})})" +
                ".done(function(){ swal('Sucesso','Configurações salvas.','success'); $('#modalGoogle').modal('hide'); }).fail(erro); });\n" +
                "    $('#loginGoogle').click(function(){ var aba=abrirAbaLogin(); if(!aba)return; $.post('/Conexoes/btnLogin').done(function(url){ if(url)carregarLoginNaAba(aba,url);else{fecharAbaLogin(aba);swal('Erro','Configure o Google Drive primeiro.','error');} })" +
                ".fail(function(xhr){fecharAbaLogin(aba);erro(xhr);}); });\n" +
                "    $('#logoutGoogle').click(function(){ $.post('/Conexoes/btnLogout').done(function(){ location.reload(); }).fail(erro); });\n" +
                "    $('#saveODP').click(function(){ $.ajax({type:'POST',url:'/Conexoes/SalvarConfigOneDrivePersonal',contentType:'application/json'," +
                "data:JSON.stringify({clientId:$('#odpClientId').val(),clientSecret:$('#odpClientSecret').val(),redirectUri:$('#odpRedirectUri').val()})})" +
                ".done(function(){ swal('Sucesso','Configurações salvas.','success'); $('#modalODP').modal('hide'); }).fail(erro); });\n" +
                "    $('#loginODP').click(function(){ var aba=abrirAbaLogin(); if(!aba)return; $.post('/Conexoes/btnLoginOneDrivePersonal').done(function(x){ if(x.status&&x.url)carregarLoginNaAba(aba,x.url);else{fecharAbaLogin(aba);swal('Erro',x.message,'error');} })" +
                ".fail(function(xhr){fecharAbaLogin(aba);erro(xhr);}); });\n" +
                "    $('#logoutODP').click(function(){ $.post('/Conexoes/btnLogoutOneDrivePersonal').done(function(){ location.reload(); }).fail(erro); });\n" +
                "    $('.configMicrosoft').click(function(){ var provider=$(this).data('provider'); $('#msProvider').val(provider); $('#microsoftTitle').text(provider==='sharepoint'?'SharePoint':'OneDrive Empresarial'); $('#msSiteGroup').toggle(provider==='sharepoint'); " +
                "$.ajax({type:'POST',url:'/Conexoes/ObterConfigMicrosoft',contentType:'application/json',data:JSON.stringify({provider:provider})})" +
                ".done(function(x){ $('#msTenantId').val(x.tenantId); $('#msClientId').val(x.clientId); $('#msClientSecret').val(x.clientSecret); $('#msSiteId').val(x.siteId); $('#msDriveId').val(x.driveId); }).fail(erro); });\n" +
                "    $('#saveMicrosoft').click(function(){ $.ajax({type:'POST',url:'/Conexoes/SalvarConfigMicrosoft',contentType:'application/json'," +
                "data:JSON.stringify({provider:$('#msProvider').val(),tenantId:$('#msTenantId').val(),clientId:$('#msClientId').val(),clientSecret:$('#msClientSecret').val(),siteId:$('#msSiteId').val(),driveId:$('#msDriveId').val()})})" +
                ".done(function(x){ if(x.success){ swal('Sucesso','Configurações salvas.','success'); $('#modalMicrosoft').modal('hide'); setTimeout(function(){location.reload();},700); } else swal('Erro',x.message,'error'); }).fail(erro); });\n" +
                "});\n" +
                "</script>\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Each RazorInject property is set by the view activator from dependency injection before
        /// ExecuteAsync runs. The default! initializer only satisfies null analysis until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Html is typed to dynamic to match the page's RazorPage&lt;dynamic&gt; model type.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
