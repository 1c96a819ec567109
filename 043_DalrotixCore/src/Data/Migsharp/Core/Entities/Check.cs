/*
 * A two-valued switch: None is 0 and the default, then IfExists.
 */
namespace Dalrotix.Core.Data.Migsharp.Core.Entities;

public enum Check
{
    None,
    IfExists
}
