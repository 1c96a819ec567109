namespace Dalrotix.Common.Statics;

/// <summary>Shared constants, so hot paths compare against one value instead of a new string each time.</summary>
public static class MemoryReducers
{
    public static class Char
    {
        public const char SemiColon = ';';
    }
}
