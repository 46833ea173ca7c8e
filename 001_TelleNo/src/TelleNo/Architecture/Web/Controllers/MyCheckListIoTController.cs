/*
 * Serves the JSON API for IoT devices, connection profiles, metrics, alert rules, events and a
 * hardware catalog, all kept in the module's SQLite file. Each action opens its own connection
 * through Open, which first ensures the schema and seeds the catalog, and most device and rule
 * actions then return 404 unless the tenant's IoT feature flag is on. Queries go through the small
 * helpers at the end of the class. Those helpers bind @tenant and @module from the request context
 * on their own, so every scoped statement is filtered to the caller's company and module. Write
 * actions check IsAdmin before touching the database, and deletions only retire or deactivate
 * rows.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers;

[Route("MyCheckList/api/iot")]
public sealed class MyCheckListIoTController : MyCheckListModuleController
{
    /// <summary>
    /// Tenant key for all scoped SQL: taken from the context manager, then the session, and an
    /// empty string when neither has a value.
    /// </summary>
    private string Empresa => ContextManager.GetValue("lempresa") ?? Session("lempresa") ?? "";
    /// <summary>
    /// Recorded as created_by, imported_by or reviewed_by; falls back to the authenticated identity
    /// name before the empty string.
    /// </summary>
    private string Usuario => ContextManager.GetValue("login") ?? Session("login") ?? User?.Identity?.Name ?? "";
    /// <summary>
    /// Module scope, read from the context or else the "modulo" query value; an absent query value
    /// gives an empty string.
    /// </summary>
    private string Modulo => ContextManager.GetValue("modulo") ?? Request.Query["modulo"].ToString();
    private bool IsAdmin => MyCheckCanManageApplication;

    /// <summary>
    /// Each call returns a new open connection that the caller must dispose. Schema creation and
    /// catalog seeding run before any action query, so every action can assume the tables and seed
    /// rows exist.
    /// </summary>
    private SqliteConnection Open()
    {
        // The file path comes from fmychecklistpath, so every controller action shares the same
        // database file.
        var c = new SqliteConnection("Data Source=" + fmychecklistpath());
        c.Open();
        // Ensure runs before SeedCatalog because the seed inserts need the catalog table.
        MyCheckListAdvancedSchema.Ensure(c);
        SeedCatalog(c);
        return c;
    }

    [HttpGet("overview")]
    public IActionResult Overview()
    {
        // When the tenant's IoT flag is off, the whole feature answers 404 and does not report
        // itself as forbidden.
        using var c = Open(); if (!Enabled(c)) return NotFound();
        // Four independent counts. A device in a status outside these lists, such as configured or
        // retired, is counted only in the devices total.
        return Json(new
        {
            devices = Number(c, "SELECT COUNT(*) FROM mc_iot_devices WHERE tenant=@tenant AND module=@module"),
            online = Number(c, "SELECT COUNT(*) FROM mc_iot_devices WHERE tenant=@tenant AND module=@module AND status='online'"),
            attention = Number(c, "SELECT COUNT(*) FROM mc_iot_devices WHERE tenant=@tenant AND module=@module AND status IN('delayed','offline','stale','degraded')"),
            openEvents = Number(c, "SELECT COUNT(*) FROM mc_iot_events WHERE tenant=@tenant AND module=@module AND status='open'")
        });
    }

    [HttpGet("devices")]
    public IActionResult Devices()
    {
        using var c = Open(); if (!Enabled(c)) return NotFound();
        // The LEFT JOINs keep devices with no connection profile or edge node; those columns come
        // back null.
        return Json(Rows(c, "SELECT d.id,d.name,d.location_name,d.status,d.last_seen_at,d.battery_pct,d.signal_strength,d.calibration_date,d.calibration_due,p.name connection_name,p.protocol,p.mode,e.name edge_name,e.status edge_status FROM mc_iot_devices d LEFT JOIN mc_iot_connection_profiles p ON p.id=d.connection_profile_id LEFT JOIN mc_iot_edge_nodes e ON e.id=d.edge_node_id WHERE d.tenant=@tenant AND d.module=@module ORDER BY d.name"));
    }

    [HttpGet("devices/{id:long}")]
    public IActionResult Device(long id)
    {
        using var c = Open(); if (!Enabled(c)) return NotFound();
        // The profile columns are aliased so they don't overwrite the device's own name column in
        // the row dictionary.
        var device = Rows(c, "SELECT d.*,p.name connection_name,p.protocol,p.mode,p.configuration_json,p.secret_reference FROM mc_iot_devices d LEFT JOIN mc_iot_connection_profiles p ON p.id=d.connection_profile_id WHERE d.id=@id AND d.tenant=@tenant AND d.module=@module", ("@id", id)).FirstOrDefault();
        if (device is null) return NotFound();
        // Metrics are filtered by tenant and device only, since the device row above has already
        // been confirmed in this module.
        var metrics = Rows(c, "SELECT * FROM mc_iot_device_metrics WHERE tenant=@tenant AND device_id=@id ORDER BY name", ("@id", id));
        // Only the 50 most recently opened events are returned, newest first.
        var events = Rows(c, "SELECT id,status,severity,opened_at,closed_at,facts_json FROM mc_iot_events WHERE tenant=@tenant AND module=@module AND device_id=@id ORDER BY opened_at DESC LIMIT 50", ("@id", id));
        return Json(new { device, metrics, events });
    }

    [HttpPost("devices/{id:long}/status")]
    public IActionResult DeviceStatus(long id, [FromBody] IoTStatusInput input)
    {
        // The status whitelist is checked before a connection is opened, so a bad value costs no
        // database work. Statuses such as online or offline are not in this list and can't be set
        // through this call.
        if (!IsAdmin) return Forbid();
        var allowed = new[] { "configured", "active", "paused", "maintenance", "retired" };
        // Comparison ignores case and a null status becomes an empty string, which is never in the
        // list; this also guarantees input.Status is non-null below.
        if (!allowed.Contains(input.Status ?? "", StringComparer.OrdinalIgnoreCase)) return BadRequest(new { message = "Status de dispositivo inválido." });
        using var c = Open();
        // The stored value is lowercased ("Paused" is stored as "paused"), while the response
        // echoes the text as sent.
        var changed = Exec(c, "UPDATE mc_iot_devices SET status=@status,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module", ("@status", input.Status!.ToLowerInvariant()), ("@id", id));
        // Zero affected rows means the id doesn't exist for this tenant and module.
        return changed == 0 ? NotFound() : Json(new { ok = true, status = input.Status });
    }

    [HttpDelete("devices/{id:long}")]
    public IActionResult RetireDevice(long id)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open();
        // A soft retire: only the status changes, so readings, events and rules that reference the
        // device stay intact.
        var changed = Exec(c, "UPDATE mc_iot_devices SET status='retired',updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id));
        return changed == 0 ? NotFound() : Json(new { ok = true, message = "Dispositivo aposentado; leituras e eventos foram preservados." });
    }

    [HttpPost("devices")]
    public IActionResult SaveDevice([FromBody] IoTDeviceInput input)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open(); if (!Enabled(c)) return NotFound();
        if (string.IsNullOrWhiteSpace(input.Name)) return BadRequest(new { message = "Informe o nome do dispositivo." });
        // Id 0 means create; any other id updates an existing device in this tenant and module.
        if (input.Id == 0)
        {
            // New devices start as 'unknown' until a connection is configured. Missing optional
            // fields are stored as empty strings, not NULL.
            var id = Insert(c, "INSERT INTO mc_iot_devices(tenant,module,name,location_name,status,calibration_date,calibration_due,certificate_metadata,created_by,created_at,updated_at) VALUES(@tenant,@module,@name,@location,'unknown',@calibration,@due,@certificate,@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)",
                ("@name", input.Name.Trim()), ("@location", input.LocationName ?? ""), ("@calibration", input.CalibrationDate ?? ""), ("@due", input.CalibrationDue ?? ""), ("@certificate", input.CertificateMetadata ?? ""), ("@user", Usuario));
            return Json(new { ok = true, id });
        }
        // The update leaves status and connection_profile_id untouched, so editing a device's
        // details does not reset its connection.
        var changed = Exec(c, "UPDATE mc_iot_devices SET name=@name,location_name=@location,calibration_date=@calibration,calibration_due=@due,certificate_metadata=@certificate,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module",
            ("@name", input.Name.Trim()), ("@location", input.LocationName ?? ""), ("@calibration", input.CalibrationDate ?? ""), ("@due", input.CalibrationDue ?? ""), ("@certificate", input.CertificateMetadata ?? ""), ("@id", input.Id));
        return changed == 0 ? NotFound() : Json(new { ok = true, id = input.Id });
    }

    [HttpGet("protocols")]
    public IActionResult Protocols() => Json(new[]
    {
        new { key = "mqtt", label = "MQTT", status = "available", note = "Broker MQTT com autenticação e tópico de leitura." },
        new { key = "http", label = "HTTP / REST", status = "available", note = "Recebimento por endpoint ou consulta somente leitura." },
        new { key = "modbus_tcp", label = "Modbus TCP", status = "edge_required", note = "Requer FenraVel IoT Edge na rede do equipamento." },
        new { key = "modbus_rtu", label = "Modbus RTU", status = "edge_required", note = "Requer FenraVel IoT Edge e interface serial." },
        new { key = "lorawan", label = "LoRaWAN", status = "external_infrastructure", note = "Requer servidor de rede LoRaWAN externo." }
    });

    [HttpPost("devices/{id:long}/connection")]
    public IActionResult ConfigureConnection(long id, [FromBody] IoTConnectionInput input)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open(); if (!Enabled(c)) return NotFound();
        // Matching ignores case, but the protocol is stored as sent, so "MQTT" is saved in upper
        // case.
        var protocols = new[] { "mqtt", "http", "modbus_tcp", "modbus_rtu", "lorawan" };
        if (!protocols.Contains(input.Protocol ?? "", StringComparer.OrdinalIgnoreCase)) return BadRequest(new { message = "Escolha um protocolo de conexão válido." });
        // The configuration is only checked for being well-formed JSON; its structure is not
        // validated. A null value is treated as "{}".
        try { using var _ = JsonDocument.Parse(input.ConfigurationJson ?? "{}"); }
        catch { return BadRequest(new { message = "A configuração da conexão não é um JSON válido." }); }
        // The device must exist in this tenant and module before a profile is written or linked.
        if (Number(c, "SELECT COUNT(*) FROM mc_iot_devices WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id)) == 0) return NotFound();
        // A blank name yields a generated one, for example device 7 with mqtt gives "Dispositivo 7
        // - mqtt". Profiles are keyed by name, so devices given the same name share and overwrite
        // one profile.
        var name = string.IsNullOrWhiteSpace(input.Name) ? $"Dispositivo {id} - {input.Protocol}" : input.Name.Trim();
        // An upsert on (tenant, module, name): an existing profile with this name gets the new
        // protocol, mode, configuration and secret reference, while created_by and created_at keep
        // their first values.
        Exec(c, "INSERT INTO mc_iot_connection_profiles(tenant,module,name,protocol,mode,configuration_json,secret_reference,created_by,created_at,updated_at)\nVALUES(@tenant,@module,@name,@protocol,@mode,@config,@secret,@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)\nON CONFLICT(tenant,module,name) DO UPDATE SET protocol=excluded.protocol,mode=excluded.mode,configuration_json=excluded.configuration_json,secret_reference=excluded.secret_reference,updated_at=CURRENT_TIMESTAMP",
            ("@name", name), ("@protocol", input.Protocol!), ("@mode", input.Mode ?? "read_only"), ("@config", input.ConfigurationJson ?? "{}"), ("@secret", input.SecretReference ?? ""), ("@user", Usuario));
        // The id is looked up by name and not taken from last_insert_rowid, because the upsert may
        // have updated an existing row instead of inserting one.
        var profile = Convert.ToInt64(Scalar(c, "SELECT id FROM mc_iot_connection_profiles WHERE tenant=@tenant AND module=@module AND name=@name", ("@name", name)));
        // Linking a profile always moves the device to 'configured', whatever its earlier status
        // was.
        Exec(c, "UPDATE mc_iot_devices SET connection_profile_id=@profile,status='configured',updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module", ("@profile", profile), ("@id", id));
        // These flags tell the client that Modbus needs an edge node and LoRaWAN needs external
        // infrastructure; input.Protocol is known to be non-null here after the whitelist check.
        return Json(new { ok = true, connectionProfileId = profile, status = "configured", edgeRequired = input.Protocol.StartsWith("modbus", StringComparison.OrdinalIgnoreCase), externalInfrastructure = input.Protocol.Equals("lorawan", StringComparison.OrdinalIgnoreCase) });
    }

    [HttpPost("devices/{id:long}/metrics")]
    public IActionResult SaveMetric(long id, [FromBody] IoTMetricInput input)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open(); if (!Enabled(c)) return NotFound();
        // Both the display name and the metric key are required; the key identifies the metric
        // within its device.
        if (string.IsNullOrWhiteSpace(input.Name) || string.IsNullOrWhiteSpace(input.MetricKey)) return BadRequest(new { message = "Informe o nome e a chave da variável." });
        if (Number(c, "SELECT COUNT(*) FROM mc_iot_devices WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id)) == 0) return NotFound();
        // An upsert on (device_id, metric_key): saving the same key again updates the name, type,
        // unit and timing. The polling and staleness intervals are clamped to at least 1 second,
        // so 0 or -5 becomes 1.
        Exec(c, "INSERT INTO mc_iot_device_metrics(tenant,device_id,metric_key,name,data_type,unit,polling_interval_seconds,stale_after_seconds,created_at)\nVALUES(@tenant,@device,@key,@name,@type,@unit,@poll,@stale,CURRENT_TIMESTAMP)\nON CONFLICT(device_id,metric_key) DO UPDATE SET name=excluded.name,data_type=excluded.data_type,unit=excluded.unit,polling_interval_seconds=excluded.polling_interval_seconds,stale_after_seconds=excluded.stale_after_seconds",
            ("@device", id), ("@key", input.MetricKey!.Trim()), ("@name", input.Name.Trim()), ("@type", input.DataType ?? "number"), ("@unit", input.Unit ?? ""), ("@poll", Math.Max(1, input.PollingIntervalSeconds)), ("@stale", Math.Max(1, input.StaleAfterSeconds)));
        // The id is re-read by device and key because, after an upsert that updates,
        // last_insert_rowid would not point to this metric.
        return Json(new { ok = true, id = Convert.ToInt64(Scalar(c, "SELECT id FROM mc_iot_device_metrics WHERE device_id=@device AND metric_key=@key", ("@device", id), ("@key", input.MetricKey!.Trim()))) });
    }

    [HttpGet("devices/{id:long}/test")]
    public IActionResult TestConnection(long id)
    {
        using var c = Open(); if (!Enabled(c)) return NotFound();
        // One row combines the device, its profile, a metric count and the latest reading time;
        // the subqueries return 0 and NULL for a device with no metrics or readings.
        var status = Rows(c, "SELECT d.id,d.name,d.status,d.last_seen_at,p.protocol,p.mode,p.updated_at connection_configured_at,\n(SELECT COUNT(*) FROM mc_iot_device_metrics m WHERE m.device_id=d.id) metric_count,\n(SELECT MAX(observed_at) FROM mc_iot_readings r WHERE r.device_id=d.id) last_reading_at\nFROM mc_iot_devices d LEFT JOIN mc_iot_connection_profiles p ON p.id=d.connection_profile_id\nWHERE d.id=@id AND d.tenant=@tenant AND d.module=@module", ("@id", id));
        if (status.Count == 0) return NotFound();
        var row = status[0];
        // A NULL MAX(observed_at) becomes an empty string, so hasRealReading is false until at
        // least one reading exists. Nothing is sent to the device; the test only inspects stored
        // data.
        var hasReading = !string.IsNullOrWhiteSpace(Convert.ToString(row["last_reading_at"]));
        return Json(new
        {
            protocolConfigured = !string.IsNullOrWhiteSpace(Convert.ToString(row["protocol"])),
            hasRealReading = hasReading,
            message = hasReading ? "Conexão possui leitura real recebida." : "Configuração salva. Ainda não há leitura real recebida; nenhum dado foi simulado.",
            device = row
        });
    }

    [HttpGet("rules")]
    public IActionResult Rules()
    {
        using var c = Open(); if (!Enabled(c)) return NotFound();
        // Inactive rules are listed too; is_active is returned so the client can tell them apart.
        return Json(Rows(c, "SELECT r.id,r.name,r.rule_type,r.configuration_json,r.severity,r.schedule_timezone,r.cooldown_seconds,r.is_active,d.name device_name,m.name metric_name FROM mc_iot_rules r LEFT JOIN mc_iot_devices d ON d.id=r.device_id LEFT JOIN mc_iot_device_metrics m ON m.id=r.metric_id WHERE r.tenant=@tenant AND r.module=@module ORDER BY r.name"));
    }

    [HttpPost("rules")]
    public IActionResult SaveRule([FromBody] IoTRuleInput input)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open(); if (!Enabled(c)) return NotFound();
        var types = new[] { "threshold", "duration", "consecutive", "hysteresis", "no_data", "rate_of_change", "composite" };
        // A rule needs a name and a whitelisted type; a null type becomes an empty string and
        // fails the check.
        if (string.IsNullOrWhiteSpace(input.Name) || !types.Contains(input.RuleType ?? "", StringComparer.OrdinalIgnoreCase)) return BadRequest(new { message = "Informe o nome e escolha um tipo de regra válido." });
        try { using var _ = JsonDocument.Parse(input.ConfigurationJson ?? "{}"); } catch { return BadRequest(new { message = "A configuração da regra não é válida." }); }
        // A zero DeviceId means the rule is not tied to a device; a non-zero id must belong to
        // this tenant and module.
        if (input.DeviceId != 0 && Number(c, "SELECT COUNT(*) FROM mc_iot_devices WHERE id=@device AND tenant=@tenant AND module=@module", ("@device", input.DeviceId)) == 0) return BadRequest(new { message = "Dispositivo inválido." });
        // A metric is accepted when its device belongs to this tenant and module.
        if (input.MetricId != 0 && Number(c, "SELECT COUNT(*) FROM mc_iot_device_metrics m JOIN mc_iot_devices d ON d.id=m.device_id WHERE m.id=@metric AND m.tenant=@tenant AND d.tenant=@tenant AND d.module=@module", ("@metric", input.MetricId)) == 0) return BadRequest(new { message = "Variável inválida." });
        var id = input.Id;
        // Id 0 creates an active rule. Zero device and metric ids are stored as NULL, the cooldown
        // is clamped to 0 or more, and severity and timezone get defaults when missing.
        if (id == 0)
            id = Insert(c, "INSERT INTO mc_iot_rules(tenant,module,name,device_id,metric_id,rule_type,configuration_json,severity,schedule_timezone,cooldown_seconds,is_active,created_by,created_at,updated_at) VALUES(@tenant,@module,@name,@device,@metric,@type,@config,@severity,@timezone,@cooldown,1,@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)",
                ("@name", input.Name.Trim()), ("@device", input.DeviceId == 0 ? null : input.DeviceId), ("@metric", input.MetricId == 0 ? null : input.MetricId), ("@type", input.RuleType), ("@config", input.ConfigurationJson ?? "{}"), ("@severity", input.Severity ?? "warning"), ("@timezone", input.Timezone ?? "America/Sao_Paulo"), ("@cooldown", Math.Max(0, input.CooldownSeconds)), ("@user", Usuario));
        else if (Exec(c, "UPDATE mc_iot_rules SET name=@name,device_id=@device,metric_id=@metric,rule_type=@type,configuration_json=@config,severity=@severity,schedule_timezone=@timezone,cooldown_seconds=@cooldown,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module",
                ("@name", input.Name.Trim()), ("@device", input.DeviceId == 0 ? null : input.DeviceId), ("@metric", input.MetricId == 0 ? null : input.MetricId), ("@type", input.RuleType), ("@config", input.ConfigurationJson ?? "{}"), ("@severity", input.Severity ?? "warning"), ("@timezone", input.Timezone ?? "America/Sao_Paulo"), ("@cooldown", Math.Max(0, input.CooldownSeconds)), ("@id", id)) == 0)
            return NotFound();
        return Json(new { ok = true, id });
    }

    [HttpDelete("rules/{id:long}")]
    public IActionResult DisableRule(long id)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open();
        // Deactivation instead of deletion, so events and actions that point at the rule remain
        // valid.
        var changed = Exec(c, "UPDATE mc_iot_rules SET is_active=0,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id));
        return changed == 0 ? NotFound() : Json(new { ok = true });
    }

    [HttpPost("rules/{id:long}/actions")]
    public IActionResult SaveRuleAction(long id, [FromBody] IoTRuleActionInput input)
    {
        if (!IsAdmin) return Forbid();
        var actions = new[] { "notify", "create_checklist", "create_action", "start_workflow", "webhook" };
        // The action type is whitelisted while ignoring case; the configuration only has to parse
        // as JSON.
        if (!actions.Contains(input.ActionType ?? "", StringComparer.OrdinalIgnoreCase)) return BadRequest(new { message = "Ação da regra inválida." });
        try { using var _ = JsonDocument.Parse(input.ConfigurationJson ?? "{}"); } catch { return BadRequest(new { message = "Configuração da ação inválida." }); }
        using var c = Open();
        // The rule must exist in this tenant and module, whether it is active or not.
        if (Number(c, "SELECT COUNT(*) FROM mc_iot_rules WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id)) == 0) return NotFound();
        // Each call adds a new action row; there is no upsert, so saving twice creates two
        // actions. The channel defaults to in_app.
        var actionId = Insert(c, "INSERT INTO mc_iot_rule_actions(tenant,module,rule_id,action_type,channel,configuration_json,is_active,created_by,created_at,updated_at) VALUES(@tenant,@module,@rule,@type,@channel,@config,1,@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)", ("@rule", id), ("@type", input.ActionType!), ("@channel", input.Channel ?? "in_app"), ("@config", input.ConfigurationJson ?? "{}"), ("@user", Usuario));
        return Json(new { ok = true, id = actionId });
    }

    [HttpPost("events/{id:long}/close")]
    public IActionResult CloseEvent(long id)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open();
        // The status='open' guard makes closing happen only once: a second call, or an unknown id,
        // changes no rows and is answered with 400.
        var changed = Exec(c, "UPDATE mc_iot_events SET status='closed',closed_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module AND status='open'", ("@id", id));
        return changed == 0 ? BadRequest(new { message = "Evento já encerrado ou inexistente." }) : Json(new { ok = true });
    }

    [HttpPost("rules/ai-preview")]
    public async Task<IActionResult> RuleAiPreview([FromBody] IoTRulePreviewInput input)
    {
        if (!IsAdmin) return Forbid();
        // The trimmed description must be at least 12 characters long.
        if (string.IsNullOrWhiteSpace(input.Description) || input.Description.Trim().Length < 12) return BadRequest(new { message = "Descreva a condição que deseja monitorar." });
        // The API key is resolved per company and user; without one, the client is pointed to
        // manual rule entry.
        var key = fgptkey(Empresa, Usuario);
        if (string.IsNullOrWhiteSpace(key)) return BadRequest(new { message = "A IA não está configurada. Você pode cadastrar a regra manualmente." });
        // The prompt limits the model to a read-only preview using the known rule types. The
        // user's text is appended unchanged.
        var prompt = "Converta a descrição em uma prévia objetiva de regra IoT somente leitura. Não invente dispositivos, métricas nem valores ausentes. Informe: tipo sugerido entre threshold,duration,consecutive,hysteresis,no_data,rate_of_change,composite; condição; janela/duração; severidade; cooldown; e dados que ainda precisam ser confirmados. Descrição: " + input.Description;
        try
        {
            // A new client is created per request with a 60-second timeout. A timeout throws, and
            // the catch below turns it into a 503.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            // Output is capped at 700 tokens. The result is only returned as a preview and is
            // never saved as a rule.
            using var response = await client.PostAsync("https://api.openai.com/v1/responses", new StringContent(JsonSerializer.Serialize(new { model = "gpt-4.1-mini", input = prompt, max_output_tokens = 700 }), System.Text.Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode) return StatusCode(503, new { message = "A IA não respondeu agora. A regra manual continua disponível." });
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Uses a top-level output_text when the response has one; otherwise FindOutputText
            // searches the whole response tree for the first non-blank text string.
            string? text = doc.RootElement.TryGetProperty("output_text", out var direct) ? direct.GetString() : FindOutputText(doc.RootElement);
            // If no text is found, a fixed message is returned and not null.
            return Json(new { ok = true, preview = text ?? "Não foi possível produzir uma prévia." });
        }
        catch { return StatusCode(503, new { message = "Não foi possível gerar a prévia agora. A descrição foi preservada." }); }
    }

    [HttpGet("history")]
    public IActionResult History()
    {
        using var c = Open(); if (!Enabled(c)) return NotFound();
        // The most recent 500 events. The LEFT JOINs keep events whose device, metric or rule no
        // longer matches, with null names.
        return Json(Rows(c, "SELECT ev.id,ev.status,ev.severity,ev.opened_at,ev.closed_at,d.name device_name,m.name metric_name,r.name rule_name FROM mc_iot_events ev LEFT JOIN mc_iot_devices d ON d.id=ev.device_id LEFT JOIN mc_iot_device_metrics m ON m.id=ev.metric_id LEFT JOIN mc_iot_rules r ON r.id=ev.rule_id WHERE ev.tenant=@tenant AND ev.module=@module ORDER BY ev.opened_at DESC LIMIT 500"));
    }

    [HttpGet("catalog")]
    public IActionResult Catalog([FromQuery] string? search, [FromQuery] string? category, [FromQuery] string? connectivity, [FromQuery] string? protocol, [FromQuery] string? status)
    {
        using var c = Open(); if (!Enabled(c)) return NotFound();
        // The WHERE clause grows one parameterised condition per non-blank filter, and all
        // conditions are joined with AND.
        var where = " WHERE is_active=1"; var ps = new List<(string, object?)>();
        // Search is a case-sensitive-as-stored substring match, wrapped in %, across five text
        // columns; for example "temp" matches any of those columns containing it.
        if (!string.IsNullOrWhiteSpace(search)) { where += " AND (manufacturer LIKE @search OR model LIKE @search OR category LIKE @search OR variables LIKE @search OR notes LIKE @search)"; ps.Add(("@search", "%" + search.Trim() + "%")); }
        // Category and compatibility status must match exactly, while connectivity and protocol
        // match as substrings.
        if (!string.IsNullOrWhiteSpace(category)) { where += " AND category=@category"; ps.Add(("@category", category)); }
        if (!string.IsNullOrWhiteSpace(connectivity)) { where += " AND connectivity LIKE @connectivity"; ps.Add(("@connectivity", "%" + connectivity.Trim() + "%")); }
        if (!string.IsNullOrWhiteSpace(protocol)) { where += " AND protocols LIKE @protocol"; ps.Add(("@protocol", "%" + protocol.Trim() + "%")); }
        if (!string.IsNullOrWhiteSpace(status)) { where += " AND compatibility_status=@status"; ps.Add(("@status", status)); }
        var rows = Rows(c, "SELECT id,manufacturer,model,category,connectivity,protocols,variables,power_supply,environment_rating,compatibility_status,verification_status,profile_version,notes,image_url,vendor_url,datasheet_url FROM mc_iot_hardware_catalog" + where + " ORDER BY manufacturer,model", ps.ToArray());
        // Each row's stored image is normalised, or replaced with a category icon when empty,
        // before it is returned.
        foreach (var row in rows)
        {
            row["image_url"] = ResolveCatalogImage(Convert.ToString(row["image_url"]), Convert.ToString(row["category"]) ?? "", Convert.ToString(row["protocols"]) ?? "");
        }
        return Json(rows);
    }

    [HttpGet("catalog/diagnostics")]
    public IActionResult CatalogDiagnostics()
    {
        if (!IsAdmin) return Forbid();
        using var c = Open();
        // Counts over the active catalog and the imported sources; providerStatus groups every
        // source by provider and review status.
        return Json(new
        {
            total = Number(c, "SELECT COUNT(*) FROM mc_iot_hardware_catalog WHERE is_active=1"),
            approvedUrlSources = Number(c, "SELECT COUNT(*) FROM mc_iot_catalog_sources WHERE source_type='url' AND status='approved'"),
            approvedDocumentSources = Number(c, "SELECT COUNT(*) FROM mc_iot_catalog_sources WHERE source_type='document' AND status='approved'"),
            activeItems = Number(c, "SELECT COUNT(*) FROM mc_iot_hardware_catalog WHERE is_active=1"),
            withImages = Number(c, "SELECT COUNT(*) FROM mc_iot_hardware_catalog WHERE is_active=1 AND COALESCE(image_url,'')<>''"),
            categories = Number(c, "SELECT COUNT(DISTINCT category) FROM mc_iot_hardware_catalog WHERE is_active=1"),
            connectivityFacets = Number(c, "SELECT COUNT(DISTINCT connectivity) FROM mc_iot_hardware_catalog WHERE is_active=1 AND COALESCE(connectivity,'')<>''"),
            providerStatus = Rows(c, "SELECT provider_key,status,COUNT(*) item_count FROM mc_iot_catalog_sources GROUP BY provider_key,status")
        });
    }

    [HttpGet("catalog/{id:long}")]
    public IActionResult CatalogDetails(long id)
    {
        using var c = Open();
        // Only active catalog items are visible; an inactive or unknown id gives 404.
        var item = Rows(c, "SELECT * FROM mc_iot_hardware_catalog WHERE id=@id AND is_active=1", ("@id", id)).FirstOrDefault();
        if (item is null) return NotFound();
        var category = Convert.ToString(item["category"]) ?? "";
        var protocols = Convert.ToString(item["protocols"]) ?? "";
        item["image_url"] = ResolveCatalogImage(Convert.ToString(item["image_url"]), category, protocols);
        // Primary images come first, then the rest by id. Each image falls back to the item's
        // category icon when its own URL is empty or unusable.
        var images = Rows(c, "SELECT id,image_url,caption,source_reference,is_primary FROM mc_iot_catalog_images WHERE catalog_id=@id ORDER BY is_primary DESC,id", ("@id", id));
        foreach (var image in images)
        {
            image["image_url"] = ResolveCatalogImage(Convert.ToString(image["image_url"]), category, protocols);
        }
        // The 20 most recent review records, newest first.
        var verifications = Rows(c, "SELECT status,protocol_verified,connectivity_verified,tested_by_fenravel,notes,reviewed_by,reviewed_at FROM mc_iot_catalog_verifications WHERE catalog_id=@id ORDER BY reviewed_at DESC LIMIT 20", ("@id", id));
        return Json(new { item, images, verifications });
    }

    [HttpGet("catalog/compare")]
    public IActionResult CompareCatalog([FromQuery] string ids)
    {
        using var c = Open();
        // Bad, zero and negative tokens are dropped, duplicates removed and at most four ids kept.
        // For example "5,abc,5,7,9,11,13" gives 5,7,9,11.
        var parsed = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out var value) ? value : 0).Where(x => x > 0).Distinct().Take(4).ToArray();
        // Fewer than two valid ids can't be compared.
        if (parsed.Length < 2) return BadRequest(new { message = "Selecione de dois a quatro equipamentos." });
        // Builds one named placeholder per id, such as "@id0,@id1,@id2" for three ids, so the ids
        // are bound as parameters and not spliced into the SQL.
        var placeholders = string.Join(',', parsed.Select((_, i) => $"@id{i}"));
        // Inactive or unknown ids are simply missing from the result, so fewer than two rows can
        // come back.
        return Json(Rows(c, "SELECT id,manufacturer,model,category,connectivity,protocols,variables,power_supply,environment_rating,compatibility_status,verification_status,notes FROM mc_iot_hardware_catalog WHERE is_active=1 AND id IN(" + placeholders + ")", parsed.Select((x, i) => ("@id" + i, (object?)x)).ToArray()));
    }

    [HttpPost("catalog")]
    public IActionResult SaveCatalog([FromBody] IoTCatalogInput input)
    {
        if (!IsAdmin) return Forbid();
        if (string.IsNullOrWhiteSpace(input.Manufacturer) || string.IsNullOrWhiteSpace(input.Model) || string.IsNullOrWhiteSpace(input.Category)) return BadRequest(new { message = "Informe fabricante, modelo e categoria." });
        using var c = Open();
        // Without a key, a new "manual-" plus 32-hex-digit GUID is generated, so each such save
        // creates a new item.
        var key = string.IsNullOrWhiteSpace(input.Key) ? $"manual-{Guid.NewGuid():N}" : input.Key.Trim();
        // An upsert on catalog_key. New items start as 'pending_review' and active. On conflict,
        // compatibility_status is overwritten with the input (UnderReview when missing), while
        // verification_status, verified_at and is_active keep their stored values.
        Exec(c, "INSERT INTO mc_iot_hardware_catalog(catalog_key,manufacturer,model,category,connectivity,protocols,variables,power_supply,environment_rating,compatibility_status,verification_status,notes,image_url,vendor_url,datasheet_url,is_active,created_at,updated_at) VALUES(@key,@manufacturer,@model,@category,@connectivity,@protocols,@variables,@power,@environment,@compatibility,'pending_review',@notes,@image,@vendor,@datasheet,1,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP) ON CONFLICT(catalog_key) DO UPDATE SET manufacturer=excluded.manufacturer,model=excluded.model,category=excluded.category,connectivity=excluded.connectivity,protocols=excluded.protocols,variables=excluded.variables,power_supply=excluded.power_supply,environment_rating=excluded.environment_rating,compatibility_status=excluded.compatibility_status,notes=excluded.notes,image_url=excluded.image_url,vendor_url=excluded.vendor_url,datasheet_url=excluded.datasheet_url,updated_at=CURRENT_TIMESTAMP",
            ("@key", key), ("@manufacturer", input.Manufacturer.Trim()), ("@model", input.Model.Trim()), ("@category", input.Category.Trim()), ("@connectivity", input.Connectivity ?? ""), ("@protocols", input.Protocols ?? ""), ("@variables", input.Variables ?? ""), ("@power", input.PowerSupply ?? ""), ("@environment", input.EnvironmentRating ?? ""), ("@compatibility", input.CompatibilityStatus ?? "UnderReview"), ("@notes", input.Notes ?? ""), ("@image", input.ImageUrl ?? ""), ("@vendor", input.VendorUrl ?? ""), ("@datasheet", input.DatasheetUrl ?? ""));
        // The id is looked up by key because the upsert may have updated an existing row.
        return Json(new { ok = true, id = Convert.ToInt64(Scalar(c, "SELECT id FROM mc_iot_hardware_catalog WHERE catalog_key=@key", ("@key", key))), key });
    }

    [HttpPost("catalog/{id:long}/verify")]
    public IActionResult VerifyCatalog(long id, [FromBody] IoTCatalogVerificationInput input)
    {
        if (!IsAdmin) return Forbid();
        // A Plug & Play status cannot be recorded without a physical test by FenraVel.
        if (input.PlugAndPlayFenraVel && !input.TestedByFenraVel) return BadRequest(new { message = "Plug & Play FenraVel exige teste físico registrado pela FenraVel." });
        using var c = Open();
        // Any catalog item can be reviewed, active or not.
        if (Number(c, "SELECT COUNT(*) FROM mc_iot_hardware_catalog WHERE id=@id", ("@id", id)) == 0) return NotFound();
        // The highest claim wins: PlugAndPlayFenraVel, then TestedByFenraVel, then
        // ProtocolCompatible, and UnderReview otherwise.
        var status = input.PlugAndPlayFenraVel ? "PlugAndPlayFenraVel" : input.TestedByFenraVel ? "TestedByFenraVel" : input.ProtocolVerified ? "ProtocolCompatible" : "UnderReview";
        // Each review appends a history row with the flags stored as 1 or 0. For example, only
        // ProtocolVerified set gives 'ProtocolCompatible' with protocol=1, connectivity=0 and
        // tested=0.
        Exec(c, "INSERT INTO mc_iot_catalog_verifications(catalog_id,status,protocol_verified,connectivity_verified,tested_by_fenravel,notes,reviewed_by,reviewed_at) VALUES(@id,@status,@protocol,@connectivity,@tested,@notes,@user,CURRENT_TIMESTAMP)", ("@id", id), ("@status", status), ("@protocol", input.ProtocolVerified ? 1 : 0), ("@connectivity", input.ConnectivityVerified ? 1 : 0), ("@tested", input.TestedByFenraVel ? 1 : 0), ("@notes", input.Notes ?? ""), ("@user", Usuario));
        // The item's current status then takes the status just computed and is marked 'reviewed',
        // so the newest review always decides what the catalog shows.
        Exec(c, "UPDATE mc_iot_hardware_catalog SET compatibility_status=@status,verification_status='reviewed',verified_at=CURRENT_TIMESTAMP,updated_at=CURRENT_TIMESTAMP WHERE id=@id", ("@status", status), ("@id", id));
        return Json(new { ok = true, status });
    }

    [HttpGet("catalog/providers")]
    public IActionResult CatalogProviders() => Json(new[]
    {
        new { key = "fenravel-manual", name = "Catálogo manual FenraVel", enabled = true, futureAdapter = false },
        new { key = "manufacturer-url", name = "URL oficial do fabricante", enabled = true, futureAdapter = false },
        new { key = "technical-document", name = "Ficha técnica/PDF", enabled = true, futureAdapter = false },
        new { key = "thingsboard", name = "ThingsBoard Device Library", enabled = false, futureAdapter = true },
        new { key = "ttn", name = "The Things Network", enabled = false, futureAdapter = true },
        new { key = "aws-partner-device", name = "AWS Partner Device Catalog", enabled = false, futureAdapter = true }
    });

    [HttpPost("catalog/import-url")]
    public IActionResult ImportCatalogUrl([FromBody] IoTCatalogImportInput input)
    {
        if (!IsAdmin) return Forbid();
        // Only absolute HTTPS URLs whose host is not loopback are accepted; http, relative and
        // localhost addresses are rejected.
        if (!Uri.TryCreate(input.Source, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.IsLoopback) return BadRequest(new { message = "Informe uma URL HTTPS pública válida." });
        using var c = Open();
        // INSERT OR IGNORE means that a row rejected by a uniqueness constraint is skipped
        // silently, and the response is the same either way. The content hash is the uppercase hex
        // SHA-256 of the URL text, not of any fetched page; nothing is downloaded here.
        Exec(c, "INSERT OR IGNORE INTO mc_iot_catalog_sources(source_type,source_reference,provider_key,status,content_hash,imported_by,imported_at,notes) VALUES('url',@source,@provider,'pending_review',@hash,@user,CURRENT_TIMESTAMP,@notes)",
            ("@source", uri.ToString()), ("@provider", input.Provider ?? "generic"), ("@hash", Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(uri.ToString())))), ("@user", Usuario), ("@notes", input.Notes ?? ""));
        return Json(new { ok = true, message = "Fonte registrada para revisão. Nenhum item foi homologado automaticamente." });
    }

    [HttpPost("catalog/import-document")]
    [RequestSizeLimit(10 * 1024 * 1024)]
    public async Task<IActionResult> ImportCatalogDocument(IFormFile file)
    {
        if (!IsAdmin) return Forbid();
        if (file is null || file.Length == 0) return BadRequest(new { message = "Selecione uma ficha técnica em PDF." });
        if (file.Length > 10 * 1024 * 1024) return BadRequest(new { message = "A ficha técnica deve ter no máximo 10 MB." });
        // Both the .pdf extension and the application/pdf content type must match, ignoring case;
        // the file's bytes are not inspected.
        if (!string.Equals(Path.GetExtension(file.FileName), ".pdf", StringComparison.OrdinalIgnoreCase) || !string.Equals(file.ContentType, "application/pdf", StringComparison.OrdinalIgnoreCase)) return BadRequest(new { message = "Envie somente arquivo PDF válido." });
        await using var stream = file.OpenReadStream();
        // The hash is computed by streaming the upload. The file itself is not saved; only its
        // name, hash and size are recorded.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        using var c = Open();
        // Path.GetFileName drops any directory part from the client-supplied name. The provider
        // key is fixed to technical-document, and duplicates are ignored in the same way as URL
        // imports.
        Exec(c, "INSERT OR IGNORE INTO mc_iot_catalog_sources(source_type,source_reference,provider_key,status,content_hash,imported_by,imported_at,notes) VALUES('document',@source,'technical-document','pending_review',@hash,@user,CURRENT_TIMESTAMP,@notes)",
            ("@source", Path.GetFileName(file.FileName)), ("@hash", hash), ("@user", Usuario), ("@notes", $"PDF recebido para extração assistida e revisão humana; {file.Length} bytes."));
        return Json(new { ok = true, message = "Ficha técnica recebida. A fonte ficou pendente de extração assistida e revisão; nenhum item foi publicado ou homologado automaticamente.", hash });
    }

    /// <summary>
    /// The feature is on only when a row for this tenant, this module and the ChecklistV21.IoT flag
    /// has enabled=1; no row means off.
    /// </summary>
    private bool Enabled(SqliteConnection c)
        => Number(c, "SELECT COUNT(*) FROM mc_feature_flags WHERE tenant=@tenant AND module=@module AND flag_name='ChecklistV21.IoT' AND enabled=1") > 0;

    /// <summary>
    /// Runs on every Open, so each request re-reads the template file; a missing file skips seeding
    /// without error.
    /// </summary>
    private void SeedCatalog(SqliteConnection c)
    {
        var path = Path.Combine(mpathr(), "Templates", "MyCheckList", "iot-hardware-catalog.pt-BR.json");
        if (!System.IO.File.Exists(path)) return;
        using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(path));
        // The file must hold a top-level JSON array of objects; Text turns missing or non-string
        // fields into empty strings.
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            var category = Text(e, "category");
            var protocols = Text(e, "protocols");
            // Seeded images always come from the category icon; the template does not supply one.
            var image = CatalogImage(category, protocols);
            var connectivity = Text(e, "connectivity");
            // Blank connectivity or variables are derived from the protocols or category text, so
            // seeded rows have no empty facets.
            if (string.IsNullOrWhiteSpace(connectivity)) connectivity = CatalogConnectivity(protocols);
            var variables = Text(e, "variables");
            if (string.IsNullOrWhiteSpace(variables)) variables = CatalogVariables(category);
            // Seeding only adds keys not yet stored, so existing entries keep their fields, status
            // and image.
            Exec(c, "INSERT INTO mc_iot_hardware_catalog(catalog_key,manufacturer,model,category,connectivity,protocols,variables,compatibility_status,notes,image_url,is_active,created_at,updated_at) VALUES(@key,@manufacturer,@model,@category,@connectivity,@protocols,@variables,@status,@notes,@image,1,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP) ON CONFLICT(catalog_key) DO NOTHING",
                ("@key", Text(e, "key")), ("@manufacturer", Text(e, "manufacturer")), ("@model", Text(e, "model")), ("@category", category), ("@connectivity", connectivity), ("@protocols", protocols), ("@variables", variables), ("@status", Text(e, "compatibilityStatus")), ("@notes", Text(e, "notes")), ("@image", image));
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins, so "LoRaWAN, Modbus RTU" gives "LoRaWAN".
    /// Input is lowercased, so case doesn't matter.
    /// </summary>
    private static string CatalogConnectivity(string protocols)
    {
        var p = protocols.ToLowerInvariant();
        if (p.Contains("lorawan")) return "LoRaWAN";
        if (p.Contains("wi-fi") || p.Contains("wifi")) return "Wi-Fi";
        if (p.Contains("cell")) return "Celular";
        if (p.Contains("zigbee")) return "Zigbee";
        if (p.Contains("modbus rtu") || p.Contains("rs-485") || p.Contains("serial")) return "Serial/RS-485";
        if (p.Contains("ethernet") || p.Contains("modbus tcp") || p.Contains("opc ua")) return "Ethernet";
        return "Gateway/Interface a confirmar";
    }

    /// <summary>
    /// The first matching keyword wins, so "Temperatura ambiente" gives "Temperatura" and not the
    /// humidity text.
    /// </summary>
    private static string CatalogVariables(string category)
    {
        var c = category.ToLowerInvariant();
        if (c.Contains("temperatura")) return "Temperatura";
        if (c.Contains("energia")) return "Energia, tensão e corrente";
        if (c.Contains("pressão")) return "Pressão";
        if (c.Contains("nível") || c.Contains("processo")) return "Variável de processo";
        if (c.Contains("ambiente")) return "Temperatura e umidade";
        if (c.Contains("água")) return "Parâmetros de qualidade da água";
        return "Variáveis conforme equipamento";
    }

    /// <summary>
    /// Category and protocols are searched together, and the first keyword in the chain decides.
    /// For example, category "Temperatura" with LoRaWAN protocols gives
    /// "/images/mycheck/iot/catalog/temperature.svg", because temperature is checked before
    /// lorawan.
    /// </summary>
    private static string CatalogImage(string category, string protocols)
    {
        var text = (category + " " + protocols).ToLowerInvariant();
        var name = text.Contains("temperatura") ? "temperature" : text.Contains("energia") ? "energy" : text.Contains("lorawan") ? "lorawan" : text.Contains("água") ? "water" : text.Contains("pressão") ? "pressure" : text.Contains("vibração") || text.Contains("preditiva") ? "vibration" : text.Contains("gateway") || text.Contains("conectividade") ? "gateway" : text.Contains("ambiente") ? "environment" : "industrial";
        return "/images/mycheck/iot/catalog/" + name + ".svg";
    }

    /// <summary>
    /// Normalises a stored image value into something a browser can load, or returns the category
    /// icon.
    /// </summary>
    private static string ResolveCatalogImage(string? value, string category, string protocols)
    {
        var fallback = CatalogImage(category, protocols);
        var raw = (value ?? "").Trim();
        if (raw.Length == 0) return fallback;
        // Protocol-relative values are pinned to HTTPS by adding the "https:" prefix.
        if (raw.StartsWith("//", StringComparison.Ordinal)) return "https:" + raw;
        if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            // HTTPS URLs and inline data:image/ URIs are kept unchanged; other data: URIs fall
            // through to the icon.
            if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals("data", StringComparison.OrdinalIgnoreCase) && raw.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                return raw;
            if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                // Plain HTTP is upgraded to HTTPS. Port -1 means the default port, so an explicit
                // port such as 8080 is dropped.
                var secure = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 };
                return secure.Uri.AbsoluteUri;
            }
            // Any other absolute scheme is replaced by the category icon.
            return fallback;
        }
        // Relative paths are made site-rooted. For example "~\images\a b.svg" becomes "images/a
        // b.svg", then "/images/a%20b.svg".
        var relative = raw.Replace('\\', '/').TrimStart('~', '/');
        // A leading wwwroot/ is removed because that folder is the web root; "wwwroot/img/x.svg"
        // becomes "/img/x.svg".
        if (relative.StartsWith("wwwroot/", StringComparison.OrdinalIgnoreCase)) relative = relative["wwwroot/".Length..];
        // Each segment is unescaped before it is escaped again, so an already encoded "%20" stays
        // "%20" and does not become "%2520".
        var segments = relative.Split('/').Select(x => Uri.EscapeDataString(Uri.UnescapeDataString(x)));
        return "/" + string.Join('/', segments);
    }
    private static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// A depth-first search: an object's own "text" string is checked before its properties, arrays
    /// are searched in order, and nested results that are blank are skipped in favour of the next
    /// match.
    /// </summary>
    private static string? FindOutputText(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Object)
        {
            if (e.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String) return text.GetString();
            foreach (var p in e.EnumerateObject()) { var found = FindOutputText(p.Value); if (!string.IsNullOrWhiteSpace(found)) return found; }
        }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray()) { var found = FindOutputText(item); if (!string.IsNullOrWhiteSpace(found)) return found; }
        return null;
    }
    /// <summary>
    /// Converts the scalar to int; combined with Scalar, a null result becomes 0.
    /// </summary>
    private int Number(SqliteConnection c, string sql, params (string, object?)[] p) => Convert.ToInt32(Scalar(c, sql, p));
    /// <summary>
    /// Returns the number of affected rows, which callers use to tell "not found" apart from
    /// success.
    /// </summary>
    private int Exec(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); return cmd.ExecuteNonQuery(); }
    /// <summary>
    /// last_insert_rowid is read on the same connection right after the insert. It is meaningful
    /// only for a plain INSERT and not for upserts, which is why upsert callers look the id up by
    /// key.
    /// </summary>
    private long Insert(SqliteConnection c, string sql, params (string, object?)[] p) { Exec(c, sql, p); return Convert.ToInt64(Scalar(c, "SELECT last_insert_rowid()")); }
    private object Scalar(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); return cmd.ExecuteScalar() ?? 0; }
    private List<Dictionary<string, object?>> Rows(SqliteConnection c, string sql, params (string, object?)[] p)
    {
        using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); using var r = cmd.ExecuteReader(); var rows = new List<Dictionary<string, object?>>();
        // Builds one dictionary per row keyed by column name, with DB NULL mapped to null; if two
        // columns share a name, the later one replaces the earlier.
        while (r.Read()) { var row = new Dictionary<string, object?>(); for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i); rows.Add(row); }
        return rows;
    }
    private void Add(SqliteCommand cmd, params (string, object?)[] p)
    {
        // Caller-supplied names are collected so that an explicit @tenant or @module is not bound
        // a second time.
        var names = p.Select(x => x.Item1).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Any SQL that mentions @tenant gets the current company bound automatically. This is what
        // keeps every scoped query inside one tenant without each caller passing it.
        if (cmd.CommandText.Contains("@tenant", StringComparison.OrdinalIgnoreCase) && !names.Contains("@tenant")) cmd.Parameters.AddWithValue("@tenant", Empresa);
        // In the same way, @module is bound from the request's module.
        if (cmd.CommandText.Contains("@module", StringComparison.OrdinalIgnoreCase) && !names.Contains("@module")) cmd.Parameters.AddWithValue("@module", Modulo);
        // A null value is bound as DBNull so that SQLite stores NULL, as for rule device and
        // metric ids of 0.
        foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
    }
}
