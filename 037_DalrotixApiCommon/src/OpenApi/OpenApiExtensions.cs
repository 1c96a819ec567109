/*
 * Registers and maps OpenAPI 3.0 document generation and a Scalar reference UI, in plain and
 * authorization-gated variants. The Add methods configure services before the app is built, so a
 * document transformer stamps the caller's info and tags (and, in the plain variant, a header
 * API-key scheme) onto each generated document. The Map methods run on the built app and expose
 * the JSON document route plus the Scalar page at the same fixed paths. The WithAuthorization pair
 * adds no security scheme to the document and instead puts both endpoints behind the app's
 * authorization.
 */
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using Scalar.AspNetCore;

namespace Dalrotix.Api.Common.OpenApi;

public static class OpenApiExtensions
{
    /// <summary>
    /// True only when the process entry assembly is named GetDocument.Insider; a null entry
    /// assembly yields null, which compares unequal, so the result is false.
    /// </summary>
    public static bool IsGeneratingOpenApiDocuments()
    {
        return Assembly.GetEntryAssembly()?.GetName().Name == "GetDocument.Insider";
    }

    public static IServiceCollection AddOpenApiOptions(
        this IServiceCollection services,
        OpenApiInfo info,
        List<OpenApiTag> tags,
        Func<ApiDescription, bool>? shouldInclude = null)
    {
        services.AddOpenApi(options =>
        {
            // Forces the document to be written in the 3.0 spec format rather than the library
            // default.
            options.OpenApiVersion = OpenApiSpecVersion.OpenApi3_0;

            //A function to determine what APIs to include
            if (shouldInclude != null)
                options.ShouldInclude = shouldInclude;

            options.AddDocumentTransformer((document, _, _) =>
            {
                document.Info = info;

                // Replaces whatever tags the generator derived from endpoints with the caller's
                // list rather than merging them.
                document.Tags = new HashSet<OpenApiTag>(tags);

                // The ??= steps keep any components and schemes already generated, such as
                // schemas, and only create empty containers so the indexer below cannot hit null.
                document.Components ??= new OpenApiComponents();
                document.Components.SecuritySchemes ??= new Dictionary<string, IOpenApiSecurityScheme>();
                
                // The "ApiKey" key must match the name passed to OpenApiSecuritySchemeReference
                // below, or the requirement points at nothing.
                document.Components.SecuritySchemes["ApiKey"] = new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.ApiKey,
                    In = ParameterLocation.Header,
                    Name = "x-api-key",
                    Description = "API key needed to access the endpoints"
                };
                
                //https://swagger.io/docs/specification/authentication/api-keys/
                document.Security ??= new List<OpenApiSecurityRequirement>();
                // A document-level requirement applies the scheme to every operation; the empty
                // list means no scopes, as API-key schemes have none.
                document.Security.Add(new OpenApiSecurityRequirement
                {
                    { new OpenApiSecuritySchemeReference("ApiKey"), [] }
                });

                return Task.CompletedTask;
            });
        });

        return services;
    }
    
    public static IServiceCollection AddOpenApiOptionsWithAuthorization(
        this IServiceCollection services,
        OpenApiInfo info,
        List<OpenApiTag> tags)
    {
        services.AddOpenApi(options =>
        {
            options.OpenApiVersion = OpenApiSpecVersion.OpenApi3_0;
            
            // Only info and tags are set here, so the document declares no security scheme.
            options.AddDocumentTransformer((document, _, _) =>
            {
                document.Info = info;
                document.Tags = new HashSet<OpenApiTag>(tags);
                return Task.CompletedTask;
            });
        });

        return services;
    }

    public static WebApplication MapOpenApiAndScalar(
        this WebApplication app,
        string apiName,
        string scalarApiKey)
    {
        // A null, empty or whitespace key leaves both the JSON document and the Scalar page
        // unmapped.
        if (string.IsNullOrWhiteSpace(scalarApiKey))
            return app;
        
        //https://learn.microsoft.com/en-us/aspnet/core/fundamentals/minimal-apis/openapi/using-openapi-documents?view=aspnetcore-9.0

        // Location of the OpenAPI document
        app.MapOpenApi("/openapi/{documentName}.json");
        
        app.MapScalarApiReference("/scalar/v1", (options, context) =>
        {
            options.Title = $"{apiName} V1";

            options.ForceThemeMode = ThemeMode.Dark;

            options.ShowSidebar = true;

            // Keeps credentials entered in the Scalar page across page reloads.
            options.PersistentAuthentication = true;

            options.SearchHotKey = "k";

            // Code samples in the page default to C# using HttpClient.
            options.WithDefaultHttpClient(ScalarTarget.CSharp, ScalarClient.HttpClient);
        });

        return app;
    }
    
    public static WebApplication MapOpenApiAndScalarWithAuthorization(
        this WebApplication app,
        string apiName)
    {
        //https://learn.microsoft.com/en-us/aspnet/core/fundamentals/minimal-apis/openapi/using-openapi-documents?view=aspnetcore-9.0

        // Location of the OpenAPI document
        app.MapOpenApi("/openapi/{documentName}.json").RequireAuthorization();
        
        // With RequireAuthorization on both the document route and this page, requests the app's
        // authorization rejects get neither the UI nor the JSON it loads.
        app.MapScalarApiReference("/scalar/v1", options =>
        {
            options.Title = $"{apiName} V1";

            options.ForceThemeMode = ThemeMode.Dark;

            options.ShowSidebar = true;

            options.PersistentAuthentication = true;

            options.SearchHotKey = "k";

            options.WithDefaultHttpClient(ScalarTarget.CSharp, ScalarClient.HttpClient);
        }).RequireAuthorization();

        return app;
    }
}
