/*
 * Checks a DevExpress criteria expression used as a calculated formula over one selected source,
 * and rewrites it in place while walking it. ValidateFormulaNode and ValidateFormulaChild recurse
 * together. The child helper only adds one to depth, while a single nodeCount passed by ref spans
 * the whole tree, so the limits apply to the entire expression. Field names are swapped for their
 * source names and a two-argument IsNull becomes Iif, so the caller must keep using the same tree
 * object afterwards. Two small helpers read a REST response header and cut text to 250 characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DevExpress.XtraReports.UI;
using DevExpress.Data.Filtering;
using DevExpress.DataAccess.Excel;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.AspNetCore.Reporting.QueryBuilder;
using System.Data.OleDb;
using Newtonsoft.Json.Linq;
using DevExpress.Xpo.DB;
using DevExpress.DataAccess.Sql.DataApi;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using System.Data.Common;
using System.Data.SQLite;
using DevExpress.XtraReports.UI;
using DevExpress.Xpo;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Headers;
using TelleNo.Services;
using System.Text.Encodings.Web;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Html;
using HtmlAgilityPack;
using System.Net.Mail;
using Google.Protobuf.WellKnownTypes;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Util;
using Google.Apis.Util.Store;
using static System.Net.Mime.MediaTypeNames;
using NPOI.HSSF.Util;
using ICSharpCode.SharpZipLib.Zip;
using System.Dynamic;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration.CommandLine;
using DevExpress.Data;
using RestSharp;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Throws InvalidOperationException at the first rejected node. Any remapping already done
        /// to earlier nodes stays in the tree.
        /// </summary>
        private static void ValidateFormulaNode(CriteriaOperator node, IReadOnlyDictionary<string, string> knownFields, ref int nodeCount, int depth = 0)
        {
            // A null child, such as an aggregate without a Condition, is skipped and does not
            // count toward the node limit.
            if (node == null)
                return;

            // The pre-increment counts this node first, so the 513th visited node throws. The root
            // is depth 0, so a node nested 65 levels below it throws.
            if (++nodeCount > 512 || depth > 64)
                throw new InvalidOperationException("A expressão de cálculo é muito complexa.");

            switch (node)
            {
                // OperandParameter derives from OperandValue, so this case must come before the
                // OperandValue case, which would otherwise match parameters too.
                case OperandParameter:
                    throw new InvalidOperationException("Use os campos da fonte na fórmula, sem parâmetros externos.");
                case OperandProperty property:
                    // The lookup follows the dictionary's own comparer. For example, with {"Total"
                    // -> "ValorTotal"}, [Total] is rewritten to [ValorTotal], while [Outro]
                    // throws.
                    if (!knownFields.TryGetValue(property.PropertyName, out var source))
                        throw new InvalidOperationException($"Campo não encontrado na fórmula: {property.PropertyName}");
                    property.PropertyName = source;
                    break;
                // Literal constants need no check and have no children.
                case OperandValue:
                    break;
                case BinaryOperator binary:
                    ValidateFormulaChild(binary.LeftOperand, knownFields, ref nodeCount, depth);
                    ValidateFormulaChild(binary.RightOperand, knownFields, ref nodeCount, depth);
                    break;
                case UnaryOperator unary:
                    ValidateFormulaChild(unary.Operand, knownFields, ref nodeCount, depth);
                    break;
                case GroupOperator group:
                    foreach (var item in group.Operands)
                        ValidateFormulaChild(item, knownFields, ref nodeCount, depth);
                    break;
                case BetweenOperator between:
                    ValidateFormulaChild(between.TestExpression, knownFields, ref nodeCount, depth);
                    ValidateFormulaChild(between.BeginExpression, knownFields, ref nodeCount, depth);
                    ValidateFormulaChild(between.EndExpression, knownFields, ref nodeCount, depth);
                    break;
                case InOperator inOperator:
                    ValidateFormulaChild(inOperator.LeftOperand, knownFields, ref nodeCount, depth);
                    foreach (var item in inOperator.Operands)
                        ValidateFormulaChild(item, knownFields, ref nodeCount, depth);
                    break;
                case AggregateOperand aggregate:
                    // Rejects aggregates over a nested collection, which are not top level, and
                    // the Custom aggregate type. Only the built-in types such as Sum, Count and
                    // Avg over the source pass.
                    if (!aggregate.IsTopLevel || aggregate.AggregateType == Aggregate.Custom)
                        throw new InvalidOperationException("A fórmula deve calcular somente sobre a fonte selecionada.");
                    ValidateFormulaChild(aggregate.AggregatedExpression, knownFields, ref nodeCount, depth);
                    ValidateFormulaChild(aggregate.Condition, knownFields, ref nodeCount, depth);
                    break;
                case FunctionOperator function:
                    // Runs before the Custom check and the operand loop, so the rebuilt operands
                    // are validated too. For example, IsNull([Desconto], 0) becomes
                    // Iif(IsNull([Desconto]), 0, [Desconto]).
                    if (function.OperatorType == FunctionOperatorType.IsNull && function.Operands.Count == 2)
                    {
                        var left = function.Operands[0];
                        var right = function.Operands[1];
                        function.OperatorType = FunctionOperatorType.Iif;
                        function.Operands.Clear();
                        function.Operands.Add(new UnaryOperator(UnaryOperatorType.IsNull, left));
                        function.Operands.Add(right);
                        // The left node sits under the UnaryOperator and a copy of it is the
                        // third Iif operand. Both are visited below, so it counts twice toward
                        // the 512 limit, and each copy has its field name remapped once.
                        function.Operands.Add(CriteriaOperator.Clone(left));
                    }
                    if (function.OperatorType == FunctionOperatorType.Custom)
                    {
                        // The function name is read from the first operand. If that operand is not
                        // a constant, the name is empty and the allowlist check below throws.
                        var name = function.Operands.FirstOrDefault() is OperandValue value
                            ? value.Value?.ToString() ?? "" : "";
                        string[] ok = ["CountDistinct", "CountNotNull", "Median", "Mode", "StdDev", "StdDevp", "Var", "Varp", "Aggr",
                            "ToDateTime", "ToDecimal", "ToDouble", "ToInt", "ToLong"];
                        // The comparison ignores case, so "median" passes as well as "Median".
                        if (!ok.Contains(name, StringComparer.OrdinalIgnoreCase))
                            throw new InvalidOperationException($"Função não reconhecida para cálculo de consulta: {name}");
                    }
                    // This loop also visits the name constant itself, which passes as an
                    // OperandValue.
                    foreach (var item in function.Operands)
                        ValidateFormulaChild(item, knownFields, ref nodeCount, depth);
                    break;
                default:
                    // Any node type not matched above is refused, so other operator kinds stay
                    // blocked until a case is added for them.
                    throw new InvalidOperationException("Use somente expressões de cálculo da fonte, sem consultas ou acesso externo.");
            }
        }
        private static void ValidateFormulaChild(CriteriaOperator child, IReadOnlyDictionary<string, string> knownFields, ref int nodeCount, int depth)
        {
            ValidateFormulaNode(child, knownFields, ref nodeCount, depth + 1);
        }
        private static string GetResponseHeader(string name, RestResponseBase response)
        {
            // Header names are compared case-insensitively and the first match wins. A null header
            // list or no match gives an empty string.
            return response.Headers?
                .FirstOrDefault(h => StringComparer.OrdinalIgnoreCase.Equals(h.Name, name))?.Value?.ToString() ?? "";
        }
        internal static string TruncateText(string value)
        {
            // Keeps at most the first 250 characters: "abc" comes back whole, and a 300-character
            // string comes back as its first 250. Expects a non-null value.
            return value[..Math.Min(250, value.Length)];
        }
    }
}
