using FluentValidation;
using Dalrotix.Api.Abstractions.V1.History.Requests;

namespace Dalrotix.Api.Core.History.Validators;

/// <summary>
/// FluentValidation rules for the single-crawl request: both identifiers are the
/// 32-character lowercase hex uuids of the contract.
/// </summary>
public sealed class GetHistoryRequestValidator : AbstractValidator<GetHistoryRequest>
{
    public GetHistoryRequestValidator()
    {
        // Lowercase only: an uppercase uuid is rejected, not normalized.
        RuleFor(x => x.ProjectId)
            .NotEmpty().WithMessage("project_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("project_id must be a 32-character lowercase hexadecimal string.");

        // Same format as the project id; ownership is checked later by the service.
        RuleFor(x => x.HistoryId)
            .NotEmpty().WithMessage("history_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("history_id must be a 32-character lowercase hexadecimal string.");
    }
}
