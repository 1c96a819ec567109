using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Reports.Requests;

namespace Dalrotix.Api.Core.Reports.Validators;

/// <summary>
/// Validates the parameters of a get-report-data request.
/// </summary>
public sealed class GetReportRequestValidator : AbstractValidator<GetReportRequest>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="GetReportRequestValidator" /> class.
	/// </summary>
	public GetReportRequestValidator()
	{
		// The pattern allows lowercase hex only, so an uppercase or dashed identifier fails here
		// even though it would parse as a GUID elsewhere.
		RuleFor(x => x.AuditId)
			.NotEmpty()
			.WithMessage("audit_id is required.")
			.Matches(@"^[0-9a-f]{32}$")
			.WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

		// Slug is only checked for presence; its format is left to the report lookup.
		RuleFor(x => x.Slug)
			.NotEmpty()
			.WithMessage("slug is required.");
	}
}
