/*
 * Helpers for text placed inside single-quoted SQL literals: each turns null into an empty string
 * and doubles every single quote, so O'Neil becomes O''Neil.
 */
using System;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers;

public sealed partial class DefaultBI_jsController
{
    private static string EscapeExperienceSql(string? value)
    {
        return (value ?? string.Empty).Replace("'", "''", StringComparison.Ordinal);
    }

    private static string EscapeMainSql(string? value)
    {
        return (value ?? string.Empty).Replace("'", "''", StringComparison.Ordinal);
    }
}
