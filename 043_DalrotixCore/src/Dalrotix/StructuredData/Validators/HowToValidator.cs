/*
 * Checks HowTo markup using one of two rule sets, chosen for each object in ValidateObject from
 * the parent object's schema types. Under a MathSolver parent, step, url and yield are required
 * and tool is recommended as a HowToTool. Otherwise name is required and a wider set is
 * recommended, with supply and tool also accepting Text. The constructor registers no rules of its
 * own, so every rule comes from ValidateObject.
 */
using System;
using System.Linq;

namespace Dalrotix.StructuredData.Validators
{
    internal class HowToValidator : GoogleStructuredDataValidator
    {
        public HowToValidator() : base("HowTo", "How-to", true)
        {
        }

        private void ValidateVideo(StructuredDataObject @object, StructuredDataProperty property)
        {
            // A video with no nested object, for example one given only as text, is marked
            // FieldMissingValue.
            if (property.Object is null)
            {
                property.Error = ErrorType.FieldMissingValue;
                return;
            }
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // parentObject must not be null here, since its SchemaTypes is read without a check.
            if (parentObject.SchemaTypes.Contains("MathSolver"))
            {
                AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
                {
                    Name = "tool",
                    Constraint = ValidationConstraint.Recommended,
                    Thing = "HowToTool",
                });

                AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
                {
                    Name = "step",
                    Constraint = ValidationConstraint.Required,
                    Thing = "HowToStep|HowToSection",
                });
                
                // url and yield are required only in the MathSolver branch; outside it neither is
                // checked.
                AddRequiredValidatorProperty("url");
                AddRequiredValidatorProperty("yield");
            }
            else
            {
                AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
                {
                    Name = "name",
                    Constraint = ValidationConstraint.Required,
                });
                
                AddRecommendedValidatorProperty("description");
                AddRecommendedValidatorProperty("estimatedCost");
                AddRecommendedValidatorProperty("image");
                
                AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
                {
                    Name = "supply",
                    Constraint = ValidationConstraint.Recommended,
                    Thing = "HowToSupply|Text",
                });
                
                AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
                {
                    Name = "tool",
                    Constraint = ValidationConstraint.Recommended,
                    Thing = "HowToTool|Text",
                });
                
                AddRecommendedValidatorProperty("totalTime");

                // video is the only rule in either branch with a callback, ValidateVideo.
                AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
                {
                    Name = "video",
                    Constraint = ValidationConstraint.Recommended,
                    Validate = ValidateVideo,
                });
            }
        }
    }
}
