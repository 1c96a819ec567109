using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Insights.Requests;

namespace Dalrotix.Api.Core.Insights.Validators;

/// <summary>FluentValidation rules for <see cref="ListInsightCategoriesRequest"/> covering the audit id path parameter.</summary>
public sealed class ListInsightCategoriesRequestValidator : AbstractValidator<ListInsightCategoriesRequest>
{
    /// <summary>Initialises validation rules for the shared insight categories request envelope.</summary>
    public ListInsightCategoriesRequestValidator()
    {
        // There is no CascadeMode.Stop here, so an empty audit_id reports both the required
        // message and the pattern message.
        RuleFor(x => x.AuditId).NotEmpty().WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");
    }
}
