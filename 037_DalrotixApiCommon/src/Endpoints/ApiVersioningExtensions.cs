using Asp.Versioning;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrotix.Api.Common.Endpoints;

/// <summary>
/// Provides extension methods for configuring API versioning and API explorer services in dependency injection.
/// </summary>
/// <remarks>These extensions simplify the setup of API versioning behavior, including default versioning,
/// version reporting, and explorer grouping formats, for applications using ASP.NET Core. They enable consistent
/// versioning and documentation support across multiple versions of an API.
/// Version is specified in the URL path (e.g., /api/v1/endpoint) and through the X-Api-Version header.</remarks>
public static class ApiVersioningExtensions {

    /// <summary>
    /// Adds API versioning and API explorer services with default configurations to the specified service collection.
    /// </summary>
    /// <remarks>This method configures API versioning to report supported and deprecated versions, assumes
    /// the default version when unspecified, and groups endpoints in the API explorer by version and with URL
    /// substitution enabled. Use this method to standardize versioning support across endpoints in an ASP.NET Core
    /// application.</remarks>
    /// <param name="services">The service collection to which API versioning and API explorer services will be added. Cannot be null.</param>
    /// <returns>The same service collection instance with API versioning and API explorer services registered.</returns>
    public static IServiceCollection AddApiVersioningOptions(this IServiceCollection services) {
        services.AddApiVersioning(options => {
                    // Requests without a version are treated as version 1.0 when
                    // AssumeDefaultVersionWhenUnspecified is set below.
                    options.DefaultApiVersion = new ApiVersion(1);
                    options.ReportApiVersions = true;
                    options.AssumeDefaultVersionWhenUnspecified = true;
                    // Version can arrive in a URL segment or the X-Api-Version header; if both are
                    // present and differ, the request is rejected as ambiguous.
                    options.ApiVersionReader = ApiVersionReader.Combine(
                        new UrlSegmentApiVersionReader(),
                        new HeaderApiVersionReader("X-Api-Version")
                    );
                })
                .AddApiExplorer(options => {
                    // Group names render as 'v' plus the major version, for example "v1", and the
                    // URL's version parameter is replaced in documented paths.
                    options.GroupNameFormat = "'v'V";
                    options.SubstituteApiVersionInUrl = true;
                });


        return services;
    }
}
