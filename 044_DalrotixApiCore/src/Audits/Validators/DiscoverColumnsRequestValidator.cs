/*
 * Validates a column-discovery request: the audit id must be a 32-character lowercase hex string,
 * and an optional scope must be an allowed column scope.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Core.Audits.Mappers;

namespace Dalrotix.Api.Core.Audits.Validators;

public sealed class DiscoverColumnsRequestValidator : AbstractValidator<DiscoverColumnsRequest>
{
    public DiscoverColumnsRequestValidator()
    {
        RuleFor(x => x.AuditId)
            .NotEmpty().WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

        // Scope is lowercased before lookup, so "Internal" is checked as "internal"; a null scope
        // skips this rule.
        RuleFor(x => x.Scope)
            .Must(scope => ColumnScopeMap.AllowedValues.Contains(scope.ToLowerInvariant()))
            .WithMessage("scope must be one of: all, internal, external, resource.")
            .When(x => x.Scope is not null);
    }
}
