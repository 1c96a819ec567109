/*
 * Doctype and Encoding return an IMarkupValidationRequest, so these calls can be chained.
 */
namespace Dalrotix.Core.Frontend.W3CValidator.Markup
{
    internal interface IMarkupValidationRequest : IValidationRequest
    {
        IMarkupValidationRequest Doctype(string doctype);
        IMarkupValidationRequest Encoding(string encoding);
    }
}
