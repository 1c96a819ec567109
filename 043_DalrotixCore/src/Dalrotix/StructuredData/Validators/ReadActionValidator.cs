/*
 * Checks ReadAction entities, but only when their parent's SchemaType is Book; otherwise
 * ValidateObject returns before adding any rules. For a book's action it registers two required
 * properties: expectsAcceptanceOf, whose nested object ValidateExpectsAcceptanceOf inspects, and
 * target, expected to be an EntryPoint. That nested check records a missing price or priceCurrency
 * as a required missing property and a missing @id as recommended. It also flags an @id whose
 * value is null or fails the URL primitive check.
 */
namespace Dalrotix.StructuredData.Validators
{
    using System;
    using System.Linq;

    using Dalrotix.Core.StructuredData;

    internal class ReadActionValidator : GoogleStructuredDataValidator
    {
        /// <summary>
        /// Passes only the schema type name, and this constructor registers no properties, so a
        /// ReadAction outside a Book gets no property rules from this class.
        /// </summary>
        public ReadActionValidator() : base("ReadAction")
        {
            // https://developers.google.com/search/docs/data-types/book
        }
        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // A null parent, or any parent type other than Book (compared exactly and
            // case-sensitively), ends the check with nothing added.
            if (parentObject == null || !"Book".Equals(parentObject.SchemaType)) return;
            AddValidatorProperty(new ValidatorProperty()
                                     {
                                         Name = "expectsAcceptanceOf",
                                         Constraint = ValidationConstraint.Required,
                                         Validate = ValidateExpectsAcceptanceOf
                                     });
            AddValidatorProperty(new ValidatorProperty()
                                     {
                                         Name = "target",
                                         Constraint = ValidationConstraint.Required,
                                         Thing = "EntryPoint"
                                     });
        }

        /// <summary>
        /// Invoked for the expectsAcceptanceOf property; it writes its findings onto the nested
        /// object's properties and MissingProperties rather than returning a result.
        /// </summary>
        private void ValidateExpectsAcceptanceOf(StructuredDataObject @object, StructuredDataProperty property)
        {
            //This can be the case when it is Property or null
            if (property.Object == null)
            {
                property.Error = ErrorType.FieldMissingValue;
                return;
            }

            // Property names are matched ignoring case, so PRICE counts as price; only the first
            // match is looked at.
            var priceProperty = property.Object.Properties.FirstOrDefault(p => p.Name.Equals("price", StringComparison.InvariantCultureIgnoreCase));
            if (priceProperty == null)
            {
                property.Object.MissingProperties.Add(
                    new StructuredDataProperty(property.Object)
                        {
                            Name = "price",
                            Error = ErrorType.RequiredProperty
                        });
            }

            var priceCurrencyProperty = property.Object.Properties.FirstOrDefault(p => p.Name.Equals("priceCurrency", StringComparison.InvariantCultureIgnoreCase));
            if (priceCurrencyProperty == null)
            {
                property.Object.MissingProperties.Add(
                    new StructuredDataProperty(property.Object)
                        {
                            Name = "priceCurrency",
                            Error = ErrorType.RequiredProperty
                        });
            }

            // Unlike price and priceCurrency, @id is matched with exact, case-sensitive equality.
            var idProperty = property.Object.Properties.FirstOrDefault(p => p.Name == "@id");
            if (idProperty != null)
            {
                // A null value and a value whose text fails the URL primitive check both get
                // IdMustBeValidUri; the out error from the check is not used.
                if (idProperty.Value == null || !this.IsValidPrimitiveValue(idProperty.Value.ToString(), "URL", out ErrorType? error))
                {
                    idProperty.Error = ErrorType.IdMustBeValidUri;
                } 
            }
            else
            {
                property.Object.MissingProperties.Add(
                    new StructuredDataProperty(property.Object)
                        {
                            Name = "@id",
                            Error = ErrorType.RecommendedProperty
                        });
            }
        }
    }
}
