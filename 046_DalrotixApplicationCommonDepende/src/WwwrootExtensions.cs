/*
 * Configures where the web host finds wwwroot and how the UI, downloads and PDF files are served.
 * AddWwwroot points the host's content root at the application's base directory when a wwwroot
 * folder sits there. DalrotixUiFileConfigurations then adds file-serving middleware in order: the
 * app folder, the default web root, the data directory under /downloads and the PDF directory
 * under /pdfs. Every stage adds headers that stop client caching and compresses responses over
 * HTTPS.
 */
#region Usings

using System;
using System.IO;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

#endregion

namespace Dalrotix.Application.Common.DependencyInjection;

public static class WwwrootExtensions
{
	#region Public Methods
	
	public static IWebHostBuilder AddWwwroot(this IWebHostBuilder hostBuilder)
	{
		string baseDirectory = GetBaseDirectory();
		// Without a wwwroot beside the binaries, the content root stays as the builder set it, so
		// the default web root is not moved.
		if (Directory.Exists(Path.Combine(baseDirectory, "wwwroot")))
		{
			hostBuilder.UseContentRoot(baseDirectory);
		}

		return hostBuilder;
	}

	public static void DalrotixUiFileConfigurations(this IApplicationBuilder app, string dataDirectoryPath, string pdfDirectoryPath)
	{
		// Resolves to <base directory>/wwwroot/app. Requests for / or a folder path fall back to
		// server-dashboard.html, and folder listings are enabled.
		var appServingPath = Path.Combine(Path.Combine(GetBaseDirectory(), "wwwroot"), "app");
		var appFileProvider = new PhysicalFileProvider(appServingPath);

		// serve all static files from /wwwroot/app
		app.UseFileServer(new FileServerOptions
		{
			EnableDirectoryBrowsing = true,
			EnableDefaultFiles = true,
			FileProvider = appFileProvider,
			StaticFileOptions =
			{
				OnPrepareResponse = context =>
				{
					context.Context.Response.Headers.Append("Cache-Control", "no-cache, max-age=0");
					context.Context.Response.Headers.Append("Pragma", "no-cache");
					context.Context.Response.Headers.Append("Expires", "-1");
				},
				FileProvider = appFileProvider,
				ServeUnknownFileTypes = true,
				HttpsCompression = Microsoft.AspNetCore.Http.Features.HttpsCompressionMode.Compress
			},
			DefaultFilesOptions =
			{
				DefaultFileNames =
				[
					"server-dashboard.html"
				]
			}
		});
		
		// setup default HTML file as server-dashboard.html
		var defaultFilesOptions = new DefaultFilesOptions();
		defaultFilesOptions.DefaultFileNames.Clear();
		defaultFilesOptions.DefaultFileNames.Add("/server-dashboard.html");
		// Placed after the file server, this rewrites directory requests to server-dashboard.html
		// for the default web root served by the next stage.
		app.UseDefaultFiles(defaultFilesOptions);

		// enable serving files from the default web root
		app.UseStaticFiles(new StaticFileOptions
		{
			OnPrepareResponse = context =>
			{
				context.Context.Response.Headers.Append("Cache-Control", "no-cache, max-age=0");
				context.Context.Response.Headers.Append("Pragma", "no-cache");
				context.Context.Response.Headers.Append("Expires", "-1");
			},
			ServeUnknownFileTypes = true,
			HttpsCompression = Microsoft.AspNetCore.Http.Features.HttpsCompressionMode.Compress
		});

		// Shared by the /downloads and /pdfs stages. Files ending in .sb or .sbp are sent as
		// application/octet-stream, other extensions use the standard mappings, and unmapped types
		// are still served.
		var provider = new FileExtensionContentTypeProvider();
		provider.Mappings[".sb"] = "application/octet-stream";
		provider.Mappings[".sbp"] = "application/octet-stream";
		app.UseStaticFiles(new StaticFileOptions
		{
			FileProvider = new PhysicalFileProvider(dataDirectoryPath),
			RequestPath = "/downloads",
			OnPrepareResponse = context =>
			{
				context.Context.Response.Headers.Append("Cache-Control", "no-cache, max-age=0");
				context.Context.Response.Headers.Append("Pragma", "no-cache");
				context.Context.Response.Headers.Append("Expires", "-1");
			},
			ContentTypeProvider = provider,
			ServeUnknownFileTypes = true,
			HttpsCompression = Microsoft.AspNetCore.Http.Features.HttpsCompressionMode.Compress
		});

		app.UseStaticFiles(new StaticFileOptions
		{
			FileProvider = new PhysicalFileProvider(pdfDirectoryPath),
			RequestPath = "/pdfs",
			OnPrepareResponse = context =>
			{
				context.Context.Response.Headers.Append("Cache-Control", "no-cache, max-age=0");
				context.Context.Response.Headers.Append("Pragma", "no-cache");
				context.Context.Response.Headers.Append("Expires", "-1");
			},
			ContentTypeProvider = provider,
			ServeUnknownFileTypes = true,
			HttpsCompression = Microsoft.AspNetCore.Http.Features.HttpsCompressionMode.Compress
		});
	}
	
	#endregion
	
	#region Private Methods
		
	private static string GetBaseDirectory() => AppContext.BaseDirectory;
	
	#endregion
}
