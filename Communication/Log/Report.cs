/*
 * Turns enum names into lower-case report words, e.g. EmReportKey.HOME into "home".
 */
using System;

namespace Communication.Log
{
    /// <summary>The words of the usage reports.</summary>
    public enum EmReportType
    {
        KEY,
    }

    public enum EmReportKey
    {
        HOME,
        MENU,
    }

    public enum EmReportResult
    {
        result,
        success,
    }

    public static class ReportExtensions
    {
        public static string ToLowerString(this Enum value)
        {
            // Invariant casing gives the same result under every system culture.
            return value.ToString().ToLowerInvariant();
        }
    }
}
