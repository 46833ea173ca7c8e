/*
 * Gives dashboard request code one static call for reporting stages.
 */
using System;

public static class DashboardRequestDiagnostics
{
    public static void Write(string stage, object? details = null, Exception? error = null)
    {
    }
}
