/*
 * Registers the SolveMathAction rules and, once the object has been checked, clears one kind of
 * error on mathExpression-input.
 */
using System;
using System.Linq;
using Dalrotix.StructuredData;

namespace Dalrotix.Core.StructuredData.Validators
{
    internal class SolveMathActionValidator : GoogleStructuredDataValidator
    {
        public SolveMathActionValidator() : 
            base("SolveMathAction")
        {
            AddRequiredValidatorProperty("mathExpression-input");
            AddRequiredValidatorProperty("target");

            AddRecommendedValidatorProperty("eduQuestionType");
        }

        protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp)
        {
            var prop = @object.Properties.FirstOrDefault(p => p.Name.Equals("mathExpression-input", StringComparison.InvariantCultureIgnoreCase));

            // Only an InvalidProperty error is cleared. Any other error, such as RequiredProperty,
            // stays, and when the property is absent (prop null) nothing happens.
            if (prop?.Error != null && prop.Error == ErrorType.InvalidProperty)
            {
                prop.Error = null;
            }
        }
    }
}
