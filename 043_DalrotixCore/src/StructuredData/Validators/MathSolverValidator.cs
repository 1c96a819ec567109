/*
 * Checks MathSolver objects: url and usageInfo are required for every object, and each object then
 * adds one more rule depending on whether it has a hasPart property.
 */
using Dalrotix.StructuredData;
using System;
using System.Linq;

namespace Dalrotix.Core.StructuredData.Validators
{
    internal class MathSolverValidator : GoogleStructuredDataValidator
    {
        public MathSolverValidator() : base("MathSolver", true)
        {
            AddRequiredValidatorProperty("url");
            AddRequiredValidatorProperty("usageInfo");
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // The hasPart lookup ignores letter case. Without hasPart, potentialAction becomes
            // required; with it, assesses is only recommended.
            var hasPart = @object.Properties
                                  .FirstOrDefault(p => p.Name.Equals("hasPart", StringComparison.InvariantCultureIgnoreCase));
            if (hasPart == null)
            {
                AddRequiredValidatorProperty("potentialAction");
            }
            else
            {
                AddRecommendedValidatorProperty("assesses");
            }
        }
    }
}
