/*
 * Lists five special default values (current times and GUIDs) and four suppression conditions,
 * from Always to size-dependent cases.
 */
namespace Dalrotix.Core.Data.Migsharp;

public enum SpecialDefaultValue
{
    CurrentDateTime,
    CurrentUtcDateTime,
    CurrentDateTimeOffset,
    NewGuid,
    NewSequentialGuid
}

public enum SuppressCondition
{
    Always,
    WhenSpecifiedWithoutSize,
    WhenSpecifiedWithSize,
    WhenSpecifiedWithSizeAndScale
}
