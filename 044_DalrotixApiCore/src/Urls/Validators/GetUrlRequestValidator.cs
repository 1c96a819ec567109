/*
 * Checks a single-URL lookup: audit_id must be 32 lowercase hex characters, and url or url_hash
 * must be present.
 */
using System.Globalization;
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Urls.Requests;

namespace Dalrotix.Api.Core.Urls.Validators;

/// <summary>
/// Validates the path parameters of a single URL resource lookup.
/// </summary>
public sealed class GetUrlRequestValidator : AbstractValidator<GetUrlRequest>
{
    public GetUrlRequestValidator()
    {
        RuleFor(x => x.AuditId)
            .NotEmpty().WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

        // The rule targets the whole request so it can see both fields; failures are reported
        // under the name url.
        RuleFor(x => x)
            .Must(request => !string.IsNullOrEmpty(request.Url) || !string.IsNullOrEmpty(request.UrlHash))
            .WithMessage("Either url or url_hash is required.")
            .WithName("url");

        // Only a non-empty hash is checked; it must fit a long, matching the parse in
        // UrlService.Get.
        RuleFor(x => x.UrlHash)
            .Must(hash => long.TryParse(hash, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .WithMessage("url_hash must be an integer.")
            .When(x => !string.IsNullOrEmpty(x.UrlHash));
    }
}
