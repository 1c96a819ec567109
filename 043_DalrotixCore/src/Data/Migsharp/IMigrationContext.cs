/*
 * Design-time context exposing the provider metadata and the step metadata.
 */
namespace Dalrotix.Core.Data.Migsharp;

public interface IMigrationContext
{
	IProviderMetadata ProviderMetadata { get; }
	IMigrationStepMetadata StepMetadata { get; }
}
