/*
 * Declares the shapes for building a reference source for a dashboard. Every string starts empty
 * and each field's Tipo starts as "TEXT", so a request missing these values holds defaults rather
 * than nulls.
 */
using System.Collections.Generic;
using DevExpress.Data.Filtering;
using DevExpress.DataAccess.Excel;
using DevExpress.DashboardWeb;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers;

public partial class DefaultWebController
{
    private sealed record ReferenciaDashboardIA(string Escopo, string Resumo, bool SemFonte);

    public sealed class CampoReferenciaIA
    {
        public string Nome { get; set; } = "";
        public string Tipo { get; set; } = "TEXT";
    }

    public sealed class CriarFonteReferenciaIARequest
    {
        public bool Confirmar { get; set; }
        public string DashboardId { get; set; } = "";
        public string ReferenciasId { get; set; } = "";
        public List<CampoReferenciaIA> Campos { get; set; } = new();
    }
}
