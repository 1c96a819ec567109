/*
 * Three log categories: General (0, the default), Sql and Performance.
 */
namespace Dalrotix.Core.Data.Migsharp.Core;

public enum LogCategory
{
    General,
    Sql,
    Performance
}
