namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class CarValidator : GoogleStructuredDataValidator
{
    /// <summary>
    /// Car has no rules and never gets an offer created automatically.
    /// </summary>
    public CarValidator() : base(name: "Car", autoCreateOffer: false) { }
}
