/*
 * Base for tag-matching attributes; each subclass decides whether its tag starts at the given
 * position.
 */
using System;

namespace Dalrotix.Core.Data.SqlParser;

public abstract class MatchTagAttributeBase : Attribute
{
    internal abstract bool Match(string text, int position);
}
