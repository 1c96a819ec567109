namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class CarValidator : GoogleStructuredDataValidator
{
    /// <summary>
    /// Car has no rules and is no Google feature.
    /// </summary>
    public CarValidator() : base(name: "Car", isGoogleFeature: false) { }
}
