/*
 * Rejects category-list requests whose audit id is missing or malformed.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Hints.Requests;

namespace Dalrotix.Api.Core.Hints.Validators;

/// <summary>
///     Validates <see cref="ListHintCategoriesRequest" />.
/// </summary>
public sealed class ListHintCategoriesRequestValidator : AbstractValidator<ListHintCategoriesRequest>
{
    public ListHintCategoriesRequestValidator()
    {
        // The pattern needs exactly 32 characters from 0-9 and a-f, so uppercase hex fails.
        RuleFor(x => x.AuditId)
            .NotEmpty().WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");
    }
}
