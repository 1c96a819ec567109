/*
 * Renders a web page to a PDF file with a headless Chrome driven by PuppeteerSharp. Create checks
 * the shared Chrome launch flag, then on a thread-pool task launches a browser from static
 * options, opens a page, optionally attaches a bearer token to requests to the report's origin,
 * navigates until the network is idle, and prints with CreatePdfOptions only when the response is
 * OK. The caller is blocked until that task ends, and the returned flag says whether the file was
 * written. The _currentUrl field is shared with the page error handlers so their log lines name
 * the report being rendered.
 */
using PuppeteerSharp;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Chrome;

namespace Dalrotix.Core.PdfReport;

/// <summary>
/// Inputs for one Create call; FooterTemplate is read only when PrintPageNumbers is true, and
/// JwtToken only when non-empty.
/// </summary>
public sealed record CloudPdfReportCreateSettings
{
	public string? Url { get; set; }

	public string? JwtToken { get; set; }

	public bool PrintPageNumbers { get; set; }

	public string? PdfFileNameAndPath { get; set; }

	public string? FooterTemplate { get; set; }
}

public sealed class CloudPdfReportCreator
{
	private readonly Serilog.ILogger _logger;
	
	/// <summary>
	/// Set at the start of each Create because the error handlers receive no settings; a later
	/// Create call overwrites it.
	/// </summary>
	private string? _currentUrl;
	
	/// <summary>
	/// Built once at type initialization, so the Chrome executable path is read then, not on each
	/// Create call.
	/// </summary>
	private static readonly LaunchOptions LaunchOptions = InitLaunchOptions();
	
	private static readonly NavigationOptions NavigationOptions = InitNavigationOptions();

	public CloudPdfReportCreator(Serilog.ILogger logger)
	{
		_logger = logger.ForContext(GetType());
	}

	public static string BuildPdfDirectory(string applicationDataDirectory) => Path.Combine(applicationDataDirectory, "pdfs");

	public bool Create(CloudPdfReportCreateSettings settings)
	{
		_currentUrl = settings.Url;

		if (ChromeProcess.FatalChromeLaunchError)
		{
			_logger.Error("PDF Report failed to print because chrome failed to install for {Url}", settings.Url);
			return false;
		}

		// Set only after the PDF is written, so every exception or non-OK response leaves the
		// result false.
		var created = false;

		// Wait blocks the caller for the whole render; exceptions are caught inside the task, so
		// Wait does not rethrow them.
		global::System.Threading.Tasks.Task.Run(async () =>
		{
			try
			{
				// Create a browser
				await using var browser = await Puppeteer.LaunchAsync(LaunchOptions).ConfigureAwait(false);

				// Create a new page
				await using var page = await browser.NewPageAsync();
				await page.SetJavaScriptEnabledAsync(true);
				await page.SetBypassCSPAsync(true);
				
				page.Error += OnPageOnError;
				page.PageError += OnPageOnPageError;

				await page.SetUserAgentAsync("Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/138.0.0.0 Safari/537.36");

				// Optionally set extra HTTP headers
				if (!string.IsNullOrEmpty(settings.JwtToken))
				{
					// The token is sent as a bearer header on the page's requests to the report's own
					// origin, so the report page can be loaded behind authentication.
					var reportOrigin = new Uri(settings.Url!).GetLeftPart(UriPartial.Authority);
					// With interception on, every request pauses until ContinueAsync is called,
					// which is why the handler continues requests to other origins too.
					await page.SetRequestInterceptionAsync(true);
					page.Request += async (_, e) =>
					{
						try
						{
							var headers = new Dictionary<string, string>(e.Request.Headers, StringComparer.OrdinalIgnoreCase);
							if (Uri.TryCreate(e.Request.Url, UriKind.Absolute, out var requestUri)
							    && string.Equals(requestUri.GetLeftPart(UriPartial.Authority), reportOrigin, StringComparison.OrdinalIgnoreCase))
								headers["Authorization"] = $"Bearer {settings.JwtToken}";
							await e.Request.ContinueAsync(new Payload { Headers = headers });
						}
						catch (Exception ex)
						{
							_logger.Debug(ex, "Request continue failed for {Url}", settings.Url);
						}
					};
				}

				_logger.Information("Loading PDF Report for {Url}", settings.Url);

				var response = await page.GoToAsync(settings.Url, NavigationOptions);

				// The response status decides the header text used in the PDF options.
				var pdfOptions = CreatePdfOptions(settings, response.Ok);

				// Load and generate PDF if success code only
				if (response.Ok)
				{
					// Adds a fixed 30 seconds after the network is idle, so every successful
					// report takes at least this long.
					await global::System.Threading.Tasks.Task.Delay(30000);
					await page.PdfAsync(settings.PdfFileNameAndPath, pdfOptions);
					page.Error -= OnPageOnError;
					page.PageError -= OnPageOnPageError;
					created = true;
				}
				else
					_logger.Error("Navigation Error: {StatusText} {Url}", response.StatusText, settings.Url);
			}
			catch (Exception e)
			{
				_logger.Error(e, "PDF Report Creation Failed for {Url}", settings.Url);
			}
		}).Wait();
		
		_logger.Information("PDF Report Finished for {Url}", settings.Url);

		return created;
	}

	/// <summary>
	/// Setup the browser to emulate to maximise headless load
	/// </summary>
	private static LaunchOptions InitLaunchOptions()
	{
		string[] args =
		[
			"--disable-web-security", 
			"--no-sandbox", 
			"--disable-setuid-sandbox", 
			"--disable-gpu",
			"--no-sandbox",
			"--disable-extensions",
			"--allow-running-insecure-content",
		];

		return new LaunchOptions
		{
			Headless = true,
			ExecutablePath = ChromeProcess.ChromeExecutablePath,
			Timeout = 120_000,
			Args = args,
		};
	}

	/// <summary>
	/// Navigation waits for no open network connections, up to 120 seconds; a timeout throws and is
	/// logged by the outer catch.
	/// </summary>
	private static NavigationOptions InitNavigationOptions() => new()
	{
		Timeout = 120_000,
		WaitUntil = [WaitUntilNavigation.Networkidle0]
	};
	
	/// <summary>
	/// Zero margins and A4, with the page's CSS page size taking precedence when it defines one;
	/// header and footer are always displayed. The footer is the default page-number template, the
	/// custom template, or an empty span when page numbers are off; the header shows a failure
	/// notice only when successfullyLoaded is false.
	/// </summary>
	internal static PdfOptions CreatePdfOptions(CloudPdfReportCreateSettings settings, bool successfullyLoaded)
	{
		var pdfOptions = new PdfOptions
		{
			MarginOptions = new PuppeteerSharp.Media.MarginOptions
			{
				Bottom = "0px",
				Top = "0px",
				Left = "0px",
				Right = "0px",
			},
			DisplayHeaderFooter = true,
			PreferCSSPageSize = true,
			PrintBackground = true,
			Format = PuppeteerSharp.Media.PaperFormat.A4,
		};

		if (settings.PrintPageNumbers)
		{
			pdfOptions.FooterTemplate = settings.FooterTemplate.IsNullOrEmpty()
				? """
				  <div style="color: lightgray; font-size: 10px; padding-top: 5px; text-align: center; width: 100%;">
				                                                    <span class="pageNumber"></span> of <span class="totalPages"></span>
				                                                  </div>
				  """
				: settings.FooterTemplate;
		}
		else
		{
			pdfOptions.FooterTemplate = "<span></span>";
		}

		pdfOptions.HeaderTemplate =  successfullyLoaded ? "<span></span>" : "<span>URL Response Failed</span>";
		
		return pdfOptions;
	}

	private void OnPageOnError(object? _, PuppeteerSharp.ErrorEventArgs args)
	{
		_logger.Error("Page Error: {ErrorMessage} for {Url}", args.Error, _currentUrl);
	}

	private void OnPageOnPageError(object? _, PageErrorEventArgs args)
	{
		_logger.Error("Uncaught JavaScript Exception: {ErrorMessage} for {Url}", args.Message, _currentUrl);
	}
}
