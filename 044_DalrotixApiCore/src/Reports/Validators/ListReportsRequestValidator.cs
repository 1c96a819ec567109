using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Reports.Requests;

namespace Dalrotix.Api.Core.Reports.Validators;

/// <summary>
/// Validates the parameters of a list-reports request.
/// </summary>
public sealed class ListReportsRequestValidator : AbstractValidator<ListReportsRequest>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ListReportsRequestValidator" /> class.
	/// </summary>
	public ListReportsRequestValidator()
	{
		// Same rule as the get-report validator; keep both patterns identical so an identifier
		// accepted by one is accepted by the other.
		RuleFor(x => x.AuditId)
			.NotEmpty()
			.WithMessage("audit_id is required.")
			.Matches(@"^[0-9a-f]{32}$")
			.WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");
	}
}
