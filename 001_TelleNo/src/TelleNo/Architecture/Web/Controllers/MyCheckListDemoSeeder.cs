/*
 * Seeds demonstration data into a SQLite database for one tenant and module. It creates a
 * supermarket checklist and a bakery checklist, each with 72 generated executions, their answers
 * and scores, and corrective actions drawn from nonconforming answers. It then creates two
 * workflows with chained steps, sample instances and events. Ensure applies configuration gates
 * before delegating to EnsureOperationalDemo. Every stage checks for its own earlier rows first,
 * so repeated calls add only what is missing. Checklists must be seeded before workflows, because
 * each workflow looks up its checklist by logical id.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TelleNo.Architecture.Web.Controllers
{
    internal static class MyCheckListDemoSeeder
    {
        /// <summary>
        /// Written into cancel notes, answer notes, step notes, action origins and workflow
        /// contexts so demo rows can be recognized; it is also part of the duplicate-check keys for
        /// actions and workflow instances.
        /// </summary>
        private const string Marker = "MYCHECK_DEMO_V214";

        internal static void Ensure(SqliteConnection c,IConfiguration configuration,string tenant,string module,string applicationName,string actor)
        {
            // GetValue<bool> yields false when the key is absent, so seeding stays off unless it
            // is explicitly enabled.
            if(!configuration.GetValue<bool>("MyCheck:DemoSeed:Enabled"))return;
            var empresa=configuration["MyCheck:DemoSeed:Company"]??"";
            var aplicativo=configuration["MyCheck:DemoSeed:Application"]??"";
            // An empty or missing company setting matches every tenant; a non-empty one must equal
            // the tenant, ignoring case.
            if(empresa.Length>0&&!empresa.Equals(tenant,StringComparison.OrdinalIgnoreCase))return;
            // Aceitamos o identificador lógico e também o nome amigável da aplicação.
            if(aplicativo.Length>0&&
               !aplicativo.Equals(module,StringComparison.OrdinalIgnoreCase)&&
               !aplicativo.Equals(applicationName,StringComparison.OrdinalIgnoreCase))return;
            // Reached only when seeding is enabled and both the company filter and the application
            // filter pass.
            EnsureOperationalDemo(c,tenant,module,actor);
        }

        internal static void EnsureOperationalDemo(SqliteConnection c,string tenant,string module,string actor)
        {
            // The final flag selects the factory variants: FactoryNc instead of StoreNc, start
            // hours 6–8 instead of 7–16, and bakery-specific values in DemoValue.
            SeedChecklist(c,tenant,module,actor,"demo-supermercado-v214","Operação Diária — Supermercado","Verificação diária de operação, reposição, higiene, conservação, segurança e atendimento.",SupermarketQuestions(),false);
            SeedChecklist(c,tenant,module,actor,"demo-fabrica-paes-v214","Produção e Qualidade — Fábrica de Pães","Controle de higiene, processo, qualidade, temperatura, EPIs, equipamentos e rastreabilidade.",BakeryQuestions(),true);
            // The logical ids must match those passed to SeedChecklist above. Otherwise
            // SeedWorkflow resolves checklist id 0 and stores that in the trigger config and the
            // first step.
            SeedWorkflow(c,tenant,module,actor,"Tratamento de Não Conformidade — Supermercado","demo-supermercado-v214",new[]{"Inspeção","Correção","Aprovação","Concluído"});
            SeedWorkflow(c,tenant,module,actor,"Desvio de Qualidade — Produção","demo-fabrica-paes-v214",new[]{"Identificação","Ação corretiva","Validação","Concluído"});
        }

        private static void SeedChecklist(SqliteConnection c,string tenant,string module,string actor,string logical,string name,string description,DemoQuestion[] definitions,bool factory)
        {
            // Long turns a missing row into 0, and ORDER BY version DESC picks the newest version
            // when several exist.
            var existing=Long(c,"SELECT id FROM mc_checklists WHERE tenant=@tenant AND module=@module AND logical_id=@logical ORDER BY version DESC LIMIT 1",("@tenant",tenant),("@module",module),("@logical",logical));
            // Questions are inserted only together with a new checklist; an existing checklist
            // keeps whatever questions it already has.
            if(existing==0)
            {
                existing=Insert(c,@"INSERT INTO mc_checklists(tenant,module,logical_id,name,description,status,version,ai_enabled,report_enabled,report_prompt,created_by,created_at,updated_at,published_at,access_mode,assignment_mode)
VALUES(@tenant,@module,@logical,@name,@description,'published',1,1,1,'Analise aderência, recorrências, riscos e ações usando apenas respostas e evidências disponíveis.',@actor,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,'all_app','any')",
                ("@tenant",tenant),("@module",module),("@logical",logical),("@name",name),("@description",description),("@actor",actor));
                for(int q=0;q<definitions.Length;q++)
                {
                    var item=definitions[q];
                    // The field keys run demo_01 to demo_12, and sort_order is the zero-based
                    // index q. StoreNc, FactoryNc and DemoValue rely on that index as their order
                    // argument. Options are stored as a JSON array, which is empty when the
                    // question has none.
                    Exec(c,@"INSERT INTO mc_questions(checklist_id,field_key,label,type,required,ai_enabled,expected_value,expected_value_to,rule_operator,rule_config_json,sort_order,options_json,ai_criteria,ai_instruction,ai_tolerance,ai_confidence,require_human_confirmation,photo_capture_mode,reference_images)
VALUES(@checklist,@key,@label,@type,@required,0,@expected,@expectedTo,@operator,'{}',@sort,@options,'','','',0.8,1,'CameraOnly','')",
                        ("@checklist",existing),("@key",$"demo_{q+1:00}"),("@label",item.Label),("@type",item.Type),("@required",item.Required?1:0),("@expected",item.Expected),("@expectedTo",item.ExpectedTo),("@operator",item.Operator),("@sort",q),("@options",JsonSerializer.Serialize(item.Options)));
                }
            }
            // Loaded from the database rather than from definitions, so answers also work when the
            // checklist already existed.
            var questions=Rows(c,"SELECT id,type,expected_value,expected_value_to,rule_operator,sort_order FROM mc_questions WHERE checklist_id=@id ORDER BY sort_order,id",("@id",existing));
            // Each run is identified by a key stored in the location column; a second call skips
            // runs already present and fills in only missing ones.
            for(int run=0;run<72;run++)
            {
                var key=$"DEMO:v214:{logical}:{run:000}";
                var exists=Long(c,"SELECT COUNT(*) FROM mc_executions WHERE tenant=@tenant AND checklist_id=@checklist AND location=@key",("@tenant",tenant),("@checklist",existing),("@key",key));
                if(exists>0)continue;
                // run%45 spans 0–44, so start dates go from 44 days ago up to today and then wrap.
                // Run 0 is 44 days ago, run 44 is today, and run 45 is 44 days ago again. Minutes
                // come from run*7%60; run 10 gives 10.
                var day=DateTime.Now.Date.AddDays(-(44-(run%45))).AddHours(factory?6+(run%3):7+(run%10)).AddMinutes(run*7%60);
                // Cancelled runs are 0, 23, 46 and 69. Run 0 is excluded from in-progress, so
                // in-progress runs are 19, 38 and 57, and the other 65 runs are completed.
                bool cancelled=run%23==0;
                bool inProgress=!cancelled&&run%19==0;
                string status=cancelled?"cancelled":inProgress?"in_progress":"completed";
                // Durations range from 18 to 64 minutes. They apply only to completed runs through
                // completed_at.
                int duration=18+(run%47);
                var completed=status=="completed"?day.AddMinutes(duration).ToString("s"):null;
                // Score starts at 0 and is overwritten below only for completed runs. Cancelled
                // runs are flagged with ignore_indicators=1.
                var execution=Insert(c,@"INSERT INTO mc_executions(tenant,checklist_id,executor,status,started_at,completed_at,score,location,cancelled_at,cancelled_by,cancel_reason_code,cancel_notes,ignore_indicators)
VALUES(@tenant,@checklist,@actor,@status,@started,@completed,0,@key,@cancelled,@cancelledBy,@reason,@notes,@ignore)",
                    ("@tenant",tenant),("@checklist",existing),("@actor",actor),("@status",status),("@started",day.ToString("s")),("@completed",completed),("@key",key),
                    ("@cancelled",cancelled?day.AddMinutes(5).ToString("s"):null),("@cancelledBy",cancelled?actor:null),("@reason",cancelled?"demo_operational":null),("@notes",cancelled?Marker:null),("@ignore",cancelled?1:0));
                // Cancelled executions get no answers. In-progress ones still receive a full set
                // of answers, but no score.
                if(cancelled)continue;
                int nonconformities=0;
                foreach(var question in questions)
                {
                    int order=Convert.ToInt32(question["sort_order"]);
                    bool nc=factory?FactoryNc(run,order):StoreNc(run,order);
                    var value=DemoValue(Convert.ToString(question["type"])??"",order,nc,factory,run);
                    if(nc)nonconformities++;
                    Exec(c,"INSERT INTO mc_answers(execution_id,question_id,value,notes,is_nonconformity,answered_at) VALUES(@execution,@question,@value,@notes,@nc,@at)",
                        ("@execution",execution),("@question",question["id"]),("@value",value),("@notes",Marker),("@nc",nc?1:0),("@at",day.AddMinutes(2+order).ToString("s")));
                }
                // Score is the conforming share in percent, rounded to one decimal. With 12
                // questions and 3 nonconformities it is 100*9/12 = 75.0. Math.Max prevents
                // division by zero when a checklist has no questions.
                if(status=="completed")Exec(c,"UPDATE mc_executions SET score=@score WHERE id=@id",("@score",Math.Round(100.0*(questions.Count-nonconformities)/Math.Max(1,questions.Count),1)),("@id",execution));
            }
            SeedActions(c,tenant,module,existing,actor,factory);
        }

        private static void SeedActions(SqliteConnection c,string tenant,string module,long checklistId,string actor,bool factory)
        {
            var titles=factory?new[]{"Verificar controle de temperatura do forno","Reforçar uso de EPI","Ajustar rotina de limpeza","Inspecionar proteção de máquina"}:new[]{"Corrigir divergência de preços","Reforçar reposição do Hortifruti","Tratar produto vencido","Corrigir condição de banheiro"};
            // Takes at most 8 nonconforming answers from the earliest executions. started_at is
            // stored in the sortable "s" format, so text ordering matches time ordering.
            var answers=Rows(c,"SELECT a.id answer_id,e.id execution_id FROM mc_answers a JOIN mc_executions e ON e.id=a.execution_id WHERE e.checklist_id=@checklist AND a.is_nonconformity=1 ORDER BY e.started_at LIMIT 8",("@checklist",checklistId));
            for(int i=0;i<answers.Count;i++)
            {
                // The duplicate key uses the row's position i in this result, not the answer id. A
                // rerun therefore skips by index even if the query returns different answers.
                string origin=$"{Marker}:{checklistId}:{i}";
                if(Long(c,"SELECT COUNT(*) FROM mc_actions WHERE tenant=@tenant AND module=@module AND origin=@origin",("@tenant",tenant),("@module",module),("@origin",origin))>0)continue;
                // Statuses cycle open, in_progress, completed, open by index.
                string status=new[]{"open","in_progress","completed","open"}[i%4];
                // When i is divisible by 3 the due date is 5 days in the past, which makes the
                // action overdue. Otherwise it is 3+i days ahead; i=1 gives 4 days.
                string due=DateTime.Now.Date.AddDays(i%3==0?-5:3+i).ToString("s");
                // The createdOffset string is a SQLite datetime modifier; i=0 yields '-12 days'.
                // The SLA is 1440*(2+i%5) minutes, which is 2 to 6 days. Priority and severity
                // follow i%3.
                Exec(c,@"INSERT INTO mc_actions(tenant,module,execution_id,answer_id,title,description,status,priority,assigned_user,due_at,completed_at,created_by,created_at,updated_at,origin,severity,sla_minutes,evidence_refs_json)
VALUES(@tenant,@module,@execution,@answer,@title,@description,@status,@priority,@actor,@due,@completed,@actor,datetime('now',@createdOffset),CURRENT_TIMESTAMP,@origin,@severity,@sla,'[]')",
                    ("@tenant",tenant),("@module",module),("@execution",answers[i]["execution_id"]),("@answer",answers[i]["answer_id"]),
                    ("@title",titles[i%titles.Length]),("@description","Ação demonstrativa rastreável (MYCHECK_DEMO_V214)."),
                    ("@status",status),("@priority",i%3==0?"high":i%3==1?"medium":"low"),("@actor",actor),("@due",due),
                    ("@completed",status=="completed"?DateTime.Now.AddDays(-2).ToString("s"):null),
                    ("@createdOffset",$"-{12-i} days"),("@origin",origin),("@severity",i%3==0?"critical":"warning"),("@sla",1440*(2+(i%5))));
            }
        }

        private static void SeedWorkflow(SqliteConnection c,string tenant,string module,string actor,string name,string checklistLogicalId,string[] steps)
        {
            // Workflows are matched by name only, within tenant and module.
            var workflowId=Long(c,"SELECT id FROM mc_workflows WHERE tenant=@tenant AND module=@module AND name=@name LIMIT 1",("@tenant",tenant),("@module",module),("@name",name));
            var checklistId=Long(c,"SELECT id FROM mc_checklists WHERE tenant=@tenant AND module=@module AND logical_id=@logical ORDER BY version DESC LIMIT 1",("@tenant",tenant),("@module",module),("@logical",checklistLogicalId));
            // Steps and transitions are created only together with a new workflow. An existing
            // workflow keeps its current structure.
            if(workflowId==0)
            {
                workflowId=Insert(c,@"INSERT INTO mc_workflows(tenant,module,name,description,status,version,created_by,created_at,updated_at,published_at,trigger_type,trigger_config_json)
VALUES(@tenant,@module,@name,@description,'published',1,@actor,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,'nonconformity',@config)",
                    ("@tenant",tenant),("@module",module),("@name",name),("@description","Workflow demonstrativo MYCHECK_DEMO_V214."),("@actor",actor),("@config",JsonSerializer.Serialize(new{checklistId})));
                long previous=0;
                for(int s=0;s<steps.Length;s++)
                {
                    // Index 0 becomes a Checklist step linked to the checklist, 1 ActionReview, 2
                    // Approval, and 3 another Checklist step without a checklist id. The SLA grows
                    // one day per step.
                    var current=Insert(c,"INSERT INTO mc_workflow_steps(workflow_id,step_key,name,step_type,sort_order,checklist_id,assignee_type,assignee_value,sla_minutes,settings_json) VALUES(@workflow,@key,@name,@type,@sort,@checklist,'starter','',@sla,'{}')",
                        ("@workflow",workflowId),("@key",$"step_{s+1}"),("@name",steps[s]),("@type",s==2?"Approval":s==1?"ActionReview":"Checklist"),("@sort",s),("@checklist",s==0?(object)checklistId:null),("@sla",1440*(s+1)));
                    // Transitions link each step to the next with the 'complete' event, forming a
                    // straight chain; the first step has no incoming transition.
                    if(previous>0)Exec(c,"INSERT INTO mc_workflow_transitions(workflow_id,from_step_id,to_step_id,event,label,condition_json,sort_order) VALUES(@workflow,@from,@to,'complete','Avançar','{}',@sort)",("@workflow",workflowId),("@from",previous),("@to",current),("@sort",s));
                    previous=current;
                }
            }
            // The step with the lowest sort_order becomes the current step of running instances.
            var firstStep=Long(c,"SELECT id FROM mc_workflow_steps WHERE workflow_id=@workflow ORDER BY sort_order LIMIT 1",("@workflow",workflowId));
            for(int i=0;i<6;i++)
            {
                // The serialized context doubles as the duplicate key. If checklistId changes
                // between calls, the JSON differs and new instances are added.
                var context=JsonSerializer.Serialize(new{checklistExecutionId=$"{Marker}:{workflowId}:{i}",checklistId});
                if(Long(c,"SELECT COUNT(*) FROM mc_workflow_instances WHERE workflow_id=@workflow AND context_json=@context",("@workflow",workflowId),("@context",context))>0)continue;
                // Instances 0–2 are completed and 3–5 are running. They start 20, 17, 14, 11, 8
                // and 5 days ago, keeping the current time of day.
                bool closed=i<3;
                var started=DateTime.Now.AddDays(-(20-i*3));
                var instance=Insert(c,"INSERT INTO mc_workflow_instances(tenant,workflow_id,status,current_step_id,started_by,started_at,completed_at,context_json) VALUES(@tenant,@workflow,@status,@current,@actor,@started,@completed,@context)",
                    ("@tenant",tenant),("@workflow",workflowId),("@status",closed?"completed":"running"),("@current",closed?null:(object)firstStep),
                    ("@actor",actor),("@started",started.ToString("s")),("@completed",closed?started.AddHours(8+i).ToString("s"):null),("@context",context));
                Exec(c,"INSERT INTO mc_workflow_events(tenant,instance_id,event_type,actor,event_at,payload_json) VALUES(@tenant,@instance,'workflow_started',@actor,@at,@payload)",
                    ("@tenant",tenant),("@instance",instance),("@actor",actor),("@at",started.ToString("s")),("@payload",context));
                // A running instance gets only a record for its first step. Instance 5 is due one
                // day after starting, which is already past, so it is marked overdue; the others
                // are due after 30 days.
                if(!closed)Exec(c,"INSERT INTO mc_workflow_step_instances(instance_id,step_id,status,assigned_user,due_at,started_at) VALUES(@instance,@step,@status,@actor,@due,@started)",
                    ("@instance",instance),("@step",firstStep),("@status",i==5?"overdue":"in_progress"),("@actor",actor),("@due",started.AddDays(i==5?1:30).ToString("s")),("@started",started.ToString("s")));
                else foreach(var stp in Rows(c,"SELECT id,sort_order FROM mc_workflow_steps WHERE workflow_id=@workflow ORDER BY sort_order",("@workflow",workflowId)))
                    Exec(c,"INSERT INTO mc_workflow_step_instances(instance_id,step_id,status,assigned_user,due_at,started_at,completed_at,decision,notes,acted_by) VALUES(@instance,@step,'completed',@actor,@due,@started,@completed,'complete',@notes,@actor)",
                        ("@instance",instance),("@step",stp["id"]),("@actor",actor),("@due",started.AddHours(4+Convert.ToInt32(stp["sort_order"])).ToString("s")),("@started",started.AddHours(Convert.ToInt32(stp["sort_order"])).ToString("s")),("@completed",started.AddHours(Convert.ToInt32(stp["sort_order"])+1).ToString("s")),("@notes",Marker));
            }
        }

        /// <summary>
        /// Order values are question indexes. Runs 25–31 also fail every question whose index is a
        /// multiple of 5. For example, run 8 fails orders 2 (8%4) and 10 (8%8).
        /// </summary>
        private static bool StoreNc(int run,int order)=>order==0&&run%17==0||order==2&&run%4==0||order==4&&run%11==0||order==5&&run%19==0||order==6&&run%13==0||order==8&&run%9==0||order==10&&run%8==0||(run>=25&&run<=31&&order%5==0);
        /// <summary>
        /// Order 0 fails only for runs below 20 divisible by 5, and runs 30–36 additionally fail
        /// orders 1 and 10.
        /// </summary>
        private static bool FactoryNc(int run,int order)=>(order==0&&run<20&&run%5==0)||(order==1&&run%8==0)||(order==2&&run%10==0)||(order==3&&run%9==0)||(order==4&&run%12==0)||(order==5&&run%17==0)||(order==7&&run%14==0)||(order==9&&run%15==0)||(order==10&&run%7==0)||(run>=30&&run<=36&&(order==1||order==10));
        /// <summary>
        /// For yes/no questions, orders 4, 6 and 10 invert: "Não" when conforming and "Sim" when
        /// nonconforming. This matches the supermarket questions that expect "Não". Bakery numbers
        /// give 215 or 185 for order 2 and 34 or 27 for order 3, otherwise 55–62. Supermarket
        /// numbers give 11 or 4 for order 3, otherwise 4–10.
        /// </summary>
        private static string DemoValue(string type,int order,bool nc,bool factory,int run)=>type switch
        {
            "yesno"=>nc?(factory&&order==0?"Não":order is 4 or 6 or 10?"Sim":"Não"):(order is 4 or 6 or 10?"Não":"Sim"),
            "single_choice"=>nc?"Não conforme":run%5==0?"Atenção":factory?"Conforme":order==1?"Bom":"Conforme",
            "multi_choice"=>nc?"Hortifruti,Padaria":"",
            "number"=>factory?(order==2?(nc?"215":"185"):order==3?(nc?"34":"27"):(55+run%8).ToString()):order==3?(nc?"11":"4"):(4+run%7).ToString(),
            "long_text"=>nc?"Desvio observado e encaminhado para tratamento.":"Operação verificada sem observação adicional.",
            "photo"=>"Verificação visual realizada sem arquivo demonstrativo.",
            _=>"Conforme"
        };
        /// <summary>
        /// Expected values pair with operators: equals, not_equals, between with ExpectedTo as the
        /// upper bound, and min. Array position becomes sort_order, so reordering entries changes
        /// which answers StoreNc marks as nonconforming.
        /// </summary>
        private static DemoQuestion[] SupermarketQuestions()=>new[]{
            Q("Entrada e área de circulação estão limpas?","yesno","Sim","equals"),Q("Estado geral das prateleiras","single_choice","Ruim","not_equals","",new[]{"Ótimo","Bom","Regular","Ruim"}),
            Q("Quais setores precisam de reposição?","multi_choice","","","",new[]{"Hortifruti","Padaria","Açougue","Bebidas","Mercearia","Limpeza","Congelados"}),
            Q("Temperatura do expositor refrigerado","number","0","between","8"),Q("Foram encontrados produtos vencidos?","yesno","Não","equals"),
            Q("Carrinhos/cestas foram higienizados?","yesno","Sim","equals"),Q("Existe piso molhado ou risco de queda?","yesno","Não","equals"),
            Q("Saídas de emergência estão desobstruídas?","yesno","Sim","equals"),Q("Banheiros estão em condição adequada?","single_choice","Não conforme","not_equals","",new[]{"Conforme","Atenção","Não conforme"}),
            Q("Quantos caixas estão operando?","number","1","min"),Q("Houve divergência de preço/etiqueta?","yesno","Não","equals"),Q("Observações do responsável","long_text","","","")};
        /// <summary>
        /// Positions here line up with FactoryNc and the factory branches of DemoValue: index 2 is
        /// oven temperature and index 3 is dough temperature.
        /// </summary>
        private static DemoQuestion[] BakeryQuestions()=>new[]{
            Q("Equipe está utilizando os EPIs obrigatórios?","yesno","Sim","equals"),Q("Área de produção está limpa e organizada?","single_choice","Não conforme","not_equals","",new[]{"Conforme","Atenção","Não conforme"}),
            Q("Temperatura do forno","number","170","between","210"),Q("Temperatura da massa","number","24","between","30"),Q("Tempo de fermentação","number","45","between","70"),
            Q("Farinha está armazenada em local seco e adequado?","yesno","Sim","equals"),Q("O chão está limpo?","photo","","","" ),Q("Proteções de máquinas estão instaladas?","yesno","Sim","equals"),
            Q("Lote/data de produção estão identificados?","yesno","Sim","equals"),Q("Utensílios/bandejas estão higienizados?","yesno","Sim","equals"),
            Q("Área de resíduos está adequada?","single_choice","Não conforme","not_equals","",new[]{"Conforme","Atenção","Não conforme"}),Q("Observações do responsável","long_text","","","")};
        /// <summary>
        /// Every generated question is required, and null options become an empty array.
        /// </summary>
        private static DemoQuestion Q(string label,string type,string expected,string op,string expectedTo="",string[]options=null)=>new(label,type,true,expected,expectedTo,op,options??[]);

        private sealed record DemoQuestion(string Label,string Type,bool Required,string Expected,string ExpectedTo,string Operator,string[] Options);
        private static int Exec(SqliteConnection c,string sql,params(string,object)[] p){using var cmd=c.CreateCommand();cmd.CommandText=sql;Add(cmd,p);return cmd.ExecuteNonQuery();}
        /// <summary>
        /// last_insert_rowid reads the id of the last row inserted on this same connection, so the
        /// preceding Exec must run on the same connection.
        /// </summary>
        private static long Insert(SqliteConnection c,string sql,params(string,object)[] p){Exec(c,sql,p);return Long(c,"SELECT last_insert_rowid()");}
        /// <summary>
        /// A null scalar, which means no row matched, becomes 0. Callers treat 0 as "not found".
        /// </summary>
        private static long Long(SqliteConnection c,string sql,params(string,object)[] p){using var cmd=c.CreateCommand();cmd.CommandText=sql;Add(cmd,p);return Convert.ToInt64(cmd.ExecuteScalar()??0);}
        /// <summary>
        /// Rows are copied into dictionaries keyed by column name or alias, with database NULL as
        /// null. The reader is closed before returning, so callers can run further commands while
        /// looping over the list.
        /// </summary>
        private static List<Dictionary<string,object?>> Rows(SqliteConnection c,string sql,params(string,object)[] p){using var cmd=c.CreateCommand();cmd.CommandText=sql;Add(cmd,p);using var r=cmd.ExecuteReader();var list=new List<Dictionary<string,object?>>();while(r.Read()){var row=new Dictionary<string,object?>();for(int i=0;i<r.FieldCount;i++)row[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);list.Add(row);}return list;}
        /// <summary>
        /// Null arguments are bound as DBNull.Value, so the column is stored as SQL NULL.
        /// </summary>
        private static void Add(SqliteCommand cmd,params(string,object)[] p){foreach(var(k,v)in p)cmd.Parameters.AddWithValue(k,v??DBNull.Value);}
    }
}
