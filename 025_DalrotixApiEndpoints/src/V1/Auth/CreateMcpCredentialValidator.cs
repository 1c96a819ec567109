using FluentValidation;
using Dalrotix.Api.Auth;

namespace Dalrotix.Api.Endpoints.V1.Auth;

/// <summary>
/// FluentValidation rules for <see cref="CreateMcpCredentialRequest"/>.
/// <para>
/// <see cref="CreateMcpCredentialRequest.DisplayName"/> rejects empty and over-100 input. When
/// <see cref="CreateMcpCredentialRequest.CustomRedirectUri"/> is supplied it must be an absolute
/// <c>https</c> URI with a non-empty host.
/// </para>
/// </summary>
public sealed class CreateMcpCredentialValidator : AbstractValidator<CreateMcpCredentialRequest>
{
    public CreateMcpCredentialValidator()
    {
        this.RuleFor(x => x.DisplayName)
            .NotEmpty()
            .MaximumLength(100);

        // The null-forgiving operator only quiets the analyser; the When guard below keeps null,
        // empty and whitespace-only values from ever reaching the check.
        this.RuleFor(x => x.CustomRedirectUri!)
            .Must(BeAbsoluteHttpsWithHost)
            .When(x => !string.IsNullOrWhiteSpace(x.CustomRedirectUri))
            .WithMessage("The custom redirect URI must be an absolute https URI with a non-empty host.");
    }

    private static bool BeAbsoluteHttpsWithHost(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
        && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
        && !string.IsNullOrEmpty(uri.Host);
}
