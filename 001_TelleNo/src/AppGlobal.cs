using Microsoft.AspNetCore.Hosting;
using System;

/// <summary>
/// Guarda o IWebHostEnvironment do namespace System para poder referenciar-se a partir Controls/...
/// </summary>
public static class HostingEnvironmentHelper
{
    /// <summary>
    /// Stays null until something assigns it, so any reader must run after that assignment.
    /// </summary>
    public static IWebHostEnvironment Instance { get; set; }
}

/// <summary>
/// Guarda o IServiceProvider do namespace System para poder referenciar-se a partir de Controls/...
/// </summary>
public static class ProgramGlobal
{
    /// <summary>
    /// Same rule: null until set, and any caller may replace it.
    /// </summary>
    public static System.IServiceProvider ServiceProvider { get; set; }
}
