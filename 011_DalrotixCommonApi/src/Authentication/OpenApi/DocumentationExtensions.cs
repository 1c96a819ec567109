/*
 * Adds a security definition to NSwag document generation by registering a
 * SecurityDefinitionAppender as a document processor. When scope names are given, they go to the
 * appender too. The settings object is returned so that calls can chain.
 */
using NSwag.Generation;
using NSwag.Generation.Processors.Security;
using NSwag;

using System.Collections.Generic;

namespace Dalrotix.Common.Api.Authentication.OpenApi;

public static class DocumentationExtensions
{
    public static OpenApiDocumentGeneratorSettings AddAuth(this OpenApiDocumentGeneratorSettings s, string schemeName,
        OpenApiSecurityScheme securityScheme, IEnumerable<string>? globalScopeNames = null)
    {
        if (globalScopeNames is null)
        {
            s.DocumentProcessors.Add(new SecurityDefinitionAppender(schemeName, securityScheme));
        }
        else
        {
            s.DocumentProcessors.Add(new SecurityDefinitionAppender(schemeName, globalScopeNames, securityScheme));
        }

        return s;
    }
}
