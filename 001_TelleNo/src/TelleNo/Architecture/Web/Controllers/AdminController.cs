using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Data.SQLite;
using System.IO;

namespace TelleNo.Architecture.Web.Controllers {
    public partial class AdminController : BaseController {

        /// <summary>
        /// Garante que o banco original está no lugar. Se não estiver, promove o arquivo
        /// "_novo" para o lugar do original.
        /// </summary>
        private static void PrepararBancoNovo(string diretorio, string nomeBanco) {
            var caminhoOriginal = Path.Combine(diretorio, $"{nomeBanco}.db");
            // A zero-length file counts as absent, so an empty original gets replaced rather than
            // used.
            var originalExiste = System.IO.File.Exists(caminhoOriginal)
                             && new FileInfo(caminhoOriginal).Length > 0;

            if (originalExiste) return; // já está no lugar

            // For nomeBanco "vendas", this is "vendas_novo.db" in the same directory as
            // "vendas.db".
            var caminhoFallback = Path.Combine(diretorio, $"{nomeBanco}_novo.db");
            var fallbackExiste = System.IO.File.Exists(caminhoFallback)
                             && new FileInfo(caminhoFallback).Length > 0;

            // The fallback follows the same non-empty rule.
            if (!fallbackExiste) {
                throw new InvalidOperationException(
                    $"O banco modelo {nomeBanco}_novo.db não foi encontrado ou está vazio.");
            }

            // Promove o fallback para o lugar do original
            System.IO.File.Move(caminhoFallback, caminhoOriginal, overwrite: true);
        }
    }
}
