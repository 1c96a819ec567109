namespace Dalrotix.Api.Core;

/// <summary>
/// Marks the assembly holding the Dalrotix.Api.Core validators, for assembly scanning.
/// </summary>
public interface IAssemblyMarker;
