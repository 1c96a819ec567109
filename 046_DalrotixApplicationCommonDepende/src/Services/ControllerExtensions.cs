/*
 * Registers MVC controllers, response compression, an authorization policy and JWT bearer
 * authentication on an IServiceCollection during startup. AddControllers adds the given assemblies
 * as application parts and applies the shared JSON serializer settings. It also answers every
 * invalid model state with HTTP 400 after logging each error. The other methods are independent
 * registrations.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Reflection;

using Serilog;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

using Dalrotix.Json;

#endregion

namespace Dalrotix.Application.Common.DependencyInjection.Services;

public static class ControllerExtensions
{
	#region Public Methods
	
	/// <summary>
	/// Each assembly's controllers are discovered and also registered in the container as services.
	/// An empty list adds no parts beyond those MVC finds by default.
	/// </summary>
	public static void AddControllers(this IServiceCollection services, List<Assembly> controllersAssemblies, ILogger logger)
	{
		var controllersBuilder = services.AddControllers(options =>
		{
			options.RequireHttpsPermanent = true;
			options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = false;
			options.AllowEmptyInputInBodyModelBinding = true;
			options.FormatterMappings.SetMediaTypeMappingForFormat("json", "application/json");
		});		

		foreach (var assembly in controllersAssemblies)
		{
			controllersBuilder.AddApplicationPart(assembly).AddControllersAsServices();
		}

		controllersBuilder.AddJsonOptions(options => Dalrotix.Json.DefaultJsonSerializerOptions.UpdateControllerJsonSerializerOptions(options.JsonSerializerOptions));
		
		// PostConfigure runs after every Configure delegate, including the
		// ConfigureApiBehaviorOptions call below. So builtInFactory captures the 400 factory, and
		// this wrapper logs first and then delegates to it whatever the registration order.
		services.PostConfigure<ApiBehaviorOptions>(options =>
		{
			var builtInFactory = options.InvalidModelStateResponseFactory;
			options.InvalidModelStateResponseFactory = (context) => {
				//Log the URL of the invalid request
				var URL = context.HttpContext.Request.Path;
				// The query string is appended only when present, so /orders?id=x is logged in
				// full and /orders as just the path. Any exception while reading it is ignored and
				// the path alone is logged.
				try
				{
					if (context.HttpContext.Request.Query.Count > 0)
					{
						URL += context.HttpContext.Request.QueryString.Value;
					}
				}
				catch { }

				ILogger contextLogger = logger.ForContext("URL", URL).ForContext("ModelState", context.ModelState);

				// Writes one log entry per error: the exception with its message when there is
				// one, otherwise the message, otherwise a fixed placeholder. An empty model state
				// logs nothing but still gets the 400 response.
				foreach (var modelEntries in context.ModelState.Values)
				{
					foreach (var modelError in modelEntries.Errors)
					{
						if (modelError.Exception != null)
						{
							contextLogger.Error(modelError.Exception, "Invalid model state: {Message}", modelError.ErrorMessage);
						}

						else if (!String.IsNullOrEmpty(modelError.ErrorMessage))
						{
							contextLogger.Error("Invalid model state: {Message}", modelError.ErrorMessage);
						}
						else
						{
							contextLogger.Error($"Invalid model state: No Error Message!");
						}
					}
				}

				return builtInFactory.Invoke(context);
			};
		});
		
		controllersBuilder.ConfigureApiBehaviorOptions(options =>
		{
			options.InvalidModelStateResponseFactory = (context) => 
			{
				// BadRequestObjectResult produces an HTTP 400 status code.
				return new BadRequestObjectResult(context.ModelState);
			};
		});
	}
	
	public static void AddControllers(this IServiceCollection services, Assembly controllersAssembly, ILogger logger)
	{
		services.AddControllers([controllersAssembly], logger);
	}
	
	public static void AddCompression(this IServiceCollection services)
	{
		services.AddResponseCompression(options =>
		{
			options.EnableForHttps = true;
			options.Providers.Add<Microsoft.AspNetCore.ResponseCompression.BrotliCompressionProvider>();
			options.Providers.Add<Microsoft.AspNetCore.ResponseCompression.GzipCompressionProvider>();
		});
	}
	
	/// <summary>
	/// The handler is transient and the policy is registered under the fixed name SecretKeyPolicy,
	/// so endpoints must use that exact name. configurePolicy supplies the policy's requirements.
	/// </summary>
	public static void AddSecretKeyAuthorization<TSecretKeyHandler>(this IServiceCollection services, Action<AuthorizationPolicyBuilder> configurePolicy)
		where TSecretKeyHandler : class, IAuthorizationHandler
	{
		services.AddTransient<IAuthorizationHandler, TSecretKeyHandler>();
		services.AddAuthorization(authConfig =>
		{
			authConfig.AddPolicy("SecretKeyPolicy", configurePolicy);
		});
	}
	
	public static void AddJwtAuthentication(this IServiceCollection services, string issuer, string audience, string jwtKey)
	{
		services.AddAuthentication(options =>
			{
				options.DefaultAuthenticateScheme = "Bearer";
				options.DefaultChallengeScheme = "Bearer";
				options.DefaultScheme = "Bearer";
			})
			.AddJwtBearer(o =>
			{
				o.RequireHttpsMetadata = false;
				o.SaveToken = true;
				// The UTF-8 bytes of jwtKey form the symmetric signing key, and issuer, audience,
				// lifetime and signature are all checked. A ClockSkew of zero rejects a token as
				// soon as its expiry passes, without the default five-minute grace.
				o.TokenValidationParameters = new TokenValidationParameters
				{
					ValidIssuer = issuer,
					ValidAudience = audience,
					IssuerSigningKey = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(jwtKey)),
					ValidateIssuer = true,
					ValidateAudience = true,
					ValidateLifetime = true,
					ValidateIssuerSigningKey = true,
					ClockSkew = TimeSpan.Zero
				};
			});
	}

	#endregion
}
