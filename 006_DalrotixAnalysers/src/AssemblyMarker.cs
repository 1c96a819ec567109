namespace Dalrotix.Analysers
{
    /// <summary>
    /// Marks the assembly that holds the analysers and their embedded resources.
    /// </summary>
    public interface IAssemblyMarker
    {
    }
}
