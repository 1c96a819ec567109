namespace Dalrotix.Api.Endpoints;

/// <summary>
/// Marks the assembly holding the Dalrotix.Api.Endpoints validators, for assembly scanning.
/// </summary>
public interface IAssemblyMarker;
