using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Dalrotix.Core.XmlSitemaps
{
	/// <summary>
	/// We're making multiple queries to the urls table here, going via the token/id columns to speed things up. Queries will return results in the order the WHERE clauses are matched.
	/// Querying on ordered IDs and manipulating the queries in this way means we can hit the index and don't need to do an order by which can be costly in memory terms when
	/// dealing with potentially millions or records.
	/// </summary>
	internal class XmlSitemapGenerator
	{
		public XmlSitemapGeneratorSettings Settings { get; set; }

		/// <summary>
		/// Page sitemaps are listed before download sitemaps, so the index file always names them
		/// in that order.
		/// </summary>
		public IReadOnlyCollection<string> Sitemaps
		{
			get
			{
				List<string> sitemaps = new List<string>();

				if ((this._pageSiteMaps?.Count ?? 0) > 0)
				{
					sitemaps.AddRange(this._pageSiteMaps);
				}

				if ((this._downloadsSiteMaps?.Count ?? 0) > 0)
				{
					sitemaps.AddRange(this._downloadsSiteMaps);
				}

				return sitemaps;
			}
		}

		/// <summary>
		/// 50 * 1024 * 1024 bytes. The check is made after a url is written, so a file can run a
		/// little past it.
		/// </summary>
		private const int FileSizeLimit = 52428800; //52428800 === 50mb

		private readonly WebsiteAuditCrawl _websiteAuditCrawl;
		private readonly IProcessDatabaseSession _databaseSession;

		private StringBuilder _builder;
		private int _urlsInSitemap;
		private bool _fileHasUrls;
		private bool _queryDownloads;
		private string _filePath;
		private Queue<XmlSitemapUrl> _urlsToProcess;
		private int _totalUrls;
		private int _processedUrls;
		private decimal _defaultPriority = 0.5M;
		private long _maxId;
		private long _minId;
		private long _startId;
		private long _endId;
		private long _maxProcessedId;
		private List<string> _pageSiteMaps;
		private List<string> _downloadsSiteMaps;
		Dictionary<int, decimal> _prioritiesForDepths;
		Dictionary<int, UrlChangeFrequency> _changeFreqForDepths;
		/// <summary>
		/// This is an upper bound from GetMaxByteCount, not the real encoded size, so files are
		/// split a little earlier than needed.
		/// </summary>
		int _fileByteCount;

		UrlChangeFrequency? _defaultDepthBasedChangeFrequency = null;

		/// <summary>
		/// Width of each id window. For example, with a min id of 7 the first query covers 7 to
		/// 100007 and the next starts at 100007.
		/// </summary>
		const long Interval = 100000;
		/// <summary>
		/// Urls whose encoded length is this or more are skipped, but they still count as
		/// processed.
		/// </summary>
		const int UrlLengthLimit = 2048;

		public Action<string, int, int, int> ReportProgressUpdate;
		public Action<int> ReportProgressPercent;
		public Action Started;
		public Action Finished;
		public Action<string> Errored;

		internal XmlSitemapGenerator(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
		{
			this._websiteAuditCrawl = websiteAuditCrawl;
			this._databaseSession = databaseSession;

			// Default setup
			this.Settings = new XmlSitemapGeneratorSettings
			{
				CrawlSources = new List<CrawlSource> { CrawlSource.Crawler },
				UrlDepthPriorities = new List<UrlPriority>
				{
					new UrlPriority { Depth = 0, Priority = 1M },
					new UrlPriority { Depth = 1, Priority = 0.9M },
					new UrlPriority { Depth = 2, Priority = 0.8M },
					new UrlPriority { Depth = 3, Priority = 0.7M },
					new UrlPriority { Depth = 4, Priority = 0.6M },
					new UrlPriority { Depth = 5, Priority = 0.5M },
				},
				DefaultLastModifiedDate = DateTime.Today,
			};
		}

		private void ReportProgress(string message, int processed, int total)
		{
			int percent = 0;
			if (processed > 0 && total > 0)
			{
				// For example, 250 of 1000 gives 25. The cast truncates, so 999 of 1000 reports
				// 99.
				percent = (int)(((decimal)processed / (decimal)total) * 100);
			}

			ReportProgressUpdate?.Invoke(message, percent, processed, total);
			ReportProgressPercent?.Invoke(percent);
		}

		internal string Generate()
		{
			var fileLocation = string.Empty;
			try
			{
				this.Started?.Invoke();

				// create the location to save on disk
				fileLocation = Path.Combine(this.Settings.SaveDirectoryPath, "sitemap");

				// Deleting the whole folder clears out sitemaps left over from a previous run, so
				// no stale numbered files remain.
				if (Directory.Exists(fileLocation))
				{
					// Can't do recursive directory creation with Directory.CreateDirectory if folder is already open
					Directory.Delete(fileLocation, true);

					// Give the OS a moment
					Thread.Sleep(500);
				}

				Directory.CreateDirectory(fileLocation);

				this.ReportProgress("Starting sitemap generation", 0, 0);
				this.CreatePriorityDictionary();
				this.CreateChangeFrequencyDictionary();

				this.ReportProgress("Getting total urls for sitemap", 0, 0);
				this._totalUrls = this._databaseSession.Query<int>(new XmlSitemapGetUrlsCountQuery(this.Settings));
				this._processedUrls = 0;
				this.ReportProgress($"Found {this._totalUrls} urls for sitemap", 0, this._totalUrls);

				this._queryDownloads = false;
				this._pageSiteMaps = new List<string>();
				this.SetLimitIds();

				// SetLimitIds leaves _minId unchanged when the max id is 0, so both values are
				// checked here.
				bool hasUrls = this._maxId > 0 && this._minId > 0;
				if (!hasUrls)
				{
					this.Errored?.Invoke("No urls were found to generate a sitemap");
					return fileLocation;
				}

				// Each pass writes one file. The loop goes on while urls are still queued from a
				// file that hit its limit, or while ids above the last processed one remain.
				while (hasUrls && (this._urlsToProcess == null || this._urlsToProcess.Count > 0 || this._maxProcessedId < this._maxId))
				{
					this.SetFilePath();
					this.WriteFile(Generate);
				}

				if (this.Settings.IncludeDownloadsSitemap)
				{
					this._queryDownloads = true;
					// Clearing the queue makes the first downloads file query from its own min id
					// instead of reusing leftover page urls.
					this._urlsToProcess = null;
					this._downloadsSiteMaps = new List<string>();
					this.SetLimitIds();

					hasUrls = this._maxId > 0 && this._minId > 0;
					while (hasUrls && (this._urlsToProcess == null || this._urlsToProcess.Count > 0 || this._maxProcessedId < this._maxId))
					{
						this.SetFilePath();
						this.WriteFile(Generate);
					}
				}

				// generate a index file if the sitemaps contain more than one sitemap
				if (this.Sitemaps.Count > 1)
				{
					this.ReportProgress($"Generating sitemap index file", 100, 100);
					var indexFilename = "sitemap_index.xml";
					this._filePath = Path.Combine(this.Settings.SaveDirectoryPath, "sitemap", indexFilename);
					this.WriteFile(WriteIndexFile);
				}

				// clean up
				this._builder.Clear();
				this._builder = null;

				this.Finished?.Invoke();
			}
			catch (Exception e)
			{
				this.Errored?.Invoke(e.Message);
			}

			return fileLocation;
		}

		private void CreateChangeFrequencyDictionary()
		{
			if (this.Settings.UrlChangeFrequencySetting == UrlChangeFrequencySetting.UseDepth && this.Settings.UrlDepthChangeFrequencies != null &&
				this.Settings.UrlDepthChangeFrequencies.Count > 0)
			{
				this._changeFreqForDepths = new Dictionary<int, UrlChangeFrequency>();

				// Duplicate depths keep their first entry. The frequency at the deepest listed
				// depth becomes the fallback for depths not listed.
				int lastDepth = 0;
				foreach (var depthChangeFrequency in this.Settings.UrlDepthChangeFrequencies)
				{
					if (!this._changeFreqForDepths.ContainsKey(depthChangeFrequency.Depth))
					{
						if (depthChangeFrequency.Depth > lastDepth)
						{
							lastDepth = depthChangeFrequency.Depth;
						}

						this._changeFreqForDepths.Add(depthChangeFrequency.Depth, depthChangeFrequency.ChangeFrequency);
					}
				}

				// add last depth frequency to dictionary so it can be used as the default change frequency for all depth-based frequencies
				if (this._changeFreqForDepths.ContainsKey(lastDepth))
				{
					this._defaultDepthBasedChangeFrequency = this._changeFreqForDepths[lastDepth];
				}
			}
		}

		private void CreatePriorityDictionary()
		{
			if (this.Settings.IncludePriorityTag && this.Settings.UrlDepthPriorities != null && this.Settings.UrlDepthPriorities.Count > 0)
			{
				this._prioritiesForDepths = new Dictionary<int, decimal>();
				// With the default settings the deepest listed depth is 5, so any deeper url gets
				// 0.5.
				int lastDepth = 0;
				foreach (var depthPriorities in this.Settings.UrlDepthPriorities)
				{
					if (!this._prioritiesForDepths.ContainsKey(depthPriorities.Depth))
					{
						if (depthPriorities.Depth > lastDepth)
						{
							lastDepth = depthPriorities.Depth;
						}

						this._prioritiesForDepths.Add(depthPriorities.Depth, depthPriorities.Priority);
					}
				}

				// add last depth priority to dictionary so it can be used as the default priority for
				// encountered depths not added to the settings
				if (this._prioritiesForDepths.ContainsKey(lastDepth))
				{
					this._defaultPriority = this._prioritiesForDepths[lastDepth];
				}
			}
		}

		private void SetFilePath()
		{
			string filename;
			if (this._queryDownloads)
			{
				// The first file has no number. Later ones are numbered from 1, for example
				// sitemap_downloads_1.xml.
				filename = this._downloadsSiteMaps.Count == 0 ? "sitemap_downloads.xml" : $"sitemap_downloads_{this._downloadsSiteMaps.Count}.xml";
				this._downloadsSiteMaps.Add(filename);
			}
			else
			{
				filename = this._pageSiteMaps.Count == 0 ? "sitemap_pages.xml" : $"sitemap_pages_{this._pageSiteMaps.Count}.xml";
				this._pageSiteMaps.Add(filename);
			}

			this._filePath = Path.Combine(this.Settings.SaveDirectoryPath, "sitemap", filename);
		}

		private void Generate(TextWriter writer)
		{
			// If the queue still holds urls from the previous file, they are written first and no
			// new query is made.
			bool queryMoreUrls = (this._urlsToProcess?.Count ?? 0) > 0;

			this._fileByteCount = 0;

			this.StartFile();

			bool maxCountReached = false;
			while (!maxCountReached)
			{
				// Here we use some opportunities for garbage collector to clean up downloaded responses once they're released by the context.
				GCManager.ForceMemoryCollection();

				if (!queryMoreUrls)
				{
					// This keeps the window just queried, so an empty result only ends the file
					// once the window reaches _maxId.
					long lastRepeatedId = this._endId;
					this._urlsToProcess = new Queue<XmlSitemapUrl>(this._databaseSession.Query<IEnumerable<XmlSitemapUrl>>(new XmlSitemapGetUrlsQuery(this.Settings, this._startId, this._endId, this._queryDownloads)));

					// Windows share their boundary id. The query must treat one of the ends as
					// exclusive, or that id would be written twice.
					this._startId = this._endId;
					this._endId = this._startId + Interval;

					if (!this._urlsToProcess.HasItems())
					{
						if (lastRepeatedId < this._maxId)
						{
							// An empty window below _maxId is only a gap in the ids, so the scan
							// moves on to the next window.
							continue;
						}

						//  we're outside the known max id, no point in continuing
						maxCountReached = true;
						break;
					}
				}

				while (this._urlsToProcess.Count > 0)
				{
					queryMoreUrls = false;

					this._processedUrls++;

					// Progress is reported every 500 urls to keep callbacks infrequent.
					if (this._processedUrls % 500 == 0)
					{
						this.ReportProgress("Generating sitemap", this._processedUrls, this._totalUrls);
					}

					// for the count in the file we can't just use _processedUrlCount as some won't have been included
					var urlModel = this._urlsToProcess.Dequeue();
					// This is recorded before the length check, so skipped urls still move the
					// loop past their id.
					this._maxProcessedId = urlModel.Id;

					// don't write the url tag if the url is too long!
					if (urlModel.EncodedUrl?.Length >= UrlLengthLimit)
					{
						continue;
					}

					this._builder.Append("\t<url>\n");
					this._builder.AppendFormat("\t\t<loc>{0}</loc>\n", urlModel.EncodedUrl);

					if (this.Settings.IncludePriorityTag)
					{
						// work out the priority for the url
						var priority = this._defaultPriority;
						if (this._prioritiesForDepths != null && this._prioritiesForDepths.ContainsKey(urlModel.Depth))
						{
							priority = this._prioritiesForDepths[urlModel.Depth];
						}

						// The invariant culture keeps the decimal point as "." whatever the
						// machine locale.
						this._builder.AppendFormat(CultureInfo.InvariantCulture, "\t\t<priority>{0}</priority>\n", priority);
					}

					if (this.Settings.IncludeLastModifiedTag)
					{
						// work out the last modified date
						var lastModifiedDate = this.Settings.DefaultLastModifiedDate;
						if (this.Settings.UseHeaderForLastModified)
						{
							if (urlModel.LastModified.HasValue)
							{
								lastModifiedDate = urlModel.LastModified.Value;
							}
						}

						this._builder.AppendFormat(CultureInfo.InvariantCulture, "\t\t<lastmod>{0:yyyy-MM-dd}</lastmod>\n", lastModifiedDate);
					}

					if (this.Settings.IncludeChangeFrequencyTag)
					{
						// work out the frequency
						var frequency = this.Settings.DefaultChangeFrequency;

						if (this.Settings.UrlChangeFrequencySetting == UrlChangeFrequencySetting.UseHeader)
						{
							if (urlModel.LastModified.HasValue && this._websiteAuditCrawl.Started.HasValue)
							{
								// The crawl start minus last-modified, so a page modified longer
								// before the crawl gives a larger value and a slower frequency.
								var difference = this._websiteAuditCrawl.Started.Value - urlModel.LastModified.Value;

								if (difference.TotalHours < 2)
								{
									frequency = UrlChangeFrequency.Hourly;
								}
								else if (difference.TotalHours < 48)
								{
									frequency = UrlChangeFrequency.Daily;
								}
								else if (difference.TotalDays < 14)
								{
									frequency = UrlChangeFrequency.Weekly;
								}
								else if (difference.TotalDays < 60)
								{
									frequency = UrlChangeFrequency.Monthly;
								}
								else
								{
									frequency = UrlChangeFrequency.Yearly;
								}
							}
						}
						else if (this.Settings.UrlChangeFrequencySetting == UrlChangeFrequencySetting.UseDepth)
						{
							if (this._changeFreqForDepths?.ContainsKey(urlModel.Depth) ?? false)
							{
								frequency = this._changeFreqForDepths[urlModel.Depth];
							}
							else
							{
								frequency = this._defaultDepthBasedChangeFrequency ?? this.Settings.DefaultChangeFrequency;
							}
						}

						// The enum name in lower case is the text written into the tag, so
						// renaming an enum member changes the output.
						this._builder.AppendFormat("\t\t<changefreq>{0}</changefreq>\n", frequency.ToString().ToLower());
					}

					// Images are added only to page sitemaps. Download files are written without
					// the image namespace.
					if (this.Settings.IncludeImages && !this._queryDownloads)
					{
						// get the parents images
						var imageModels = this._databaseSession.Query<IEnumerable<XmlSitemapUrl>>(new XmlSitemapGetImagesForUrlQuery(urlModel.UrlHash, this.Settings.MaxImageIncomingReferences)).ToList();

						if (imageModels.Count > 0)
						{
							// add any valid ones to the sitemap
							foreach (var image in imageModels)
							{
								// if we're using a CDN then they'll be less inlinks than able in Dalrotix
								// so dont' want to skip entirely
								// so check if it's a resource that we crawled...
								if (image.UrlType != UrlType.ResourceFile && image.UrlType != UrlType.InternalResource)
								{
									// ...but if it's not we could be using a CDN so check if it's in those URLs provided
									if (this.Settings.ImageCdnUrls == null || this.Settings.ImageCdnUrls.Count == 0)
									{
										// neither crawled nor a specific CDN so we'll skip it
										continue;
									}

									bool validCdnUrl = false;
									foreach (var url in this.Settings.ImageCdnUrls)
									{
										// A substring match that ignores case, so the CDN value
										// can appear anywhere in the image url.
										if (image.Url.IndexOf(url, StringComparison.OrdinalIgnoreCase) >= 0)
										{
											validCdnUrl = true;
											break;
										}
									}

									// if it's not one of these CDN's we'll skip it
									if (!validCdnUrl)
									{
										continue;
									}
								}

								this._builder.Append("\t\t<image:image>\n");
								this._builder.AppendFormat("\t\t\t<image:loc>{0}</image:loc>\n", image.EncodedUrl);

								if (this.Settings.IncludeImageTitleTag && image.EncodedAltText.IsNotNullOrEmpty())
								{
									this._builder.AppendFormat("\t\t\t<image:title>{0}</image:title>\n", image.EncodedAltText);
								}

								this._builder.Append("\t\t</image:image>\n");
							}
						}
					}

					this._builder.Append("\t</url>\n");
					this._urlsInSitemap++; // increment the number of urls in the file
					this._fileHasUrls = true;

					// Each url is written to the stream as soon as it is built, so the builder
					// only ever holds one url entry at a time.
					writer.Write(this._builder);

					this._fileByteCount += Encoding.UTF8.GetMaxByteCount(this._builder.Length);

					this._builder.Clear();

					if (this._urlsInSitemap >= this.Settings.MaxUrlsPerSitemap || this._fileByteCount >= XmlSitemapGenerator.FileSizeLimit)
					{
						// we've reached the limit so generate a new one
						maxCountReached = true;
						break;
					}
				}
			}

			// A file that got no urls is never closed with </urlset>, so the file created for it
			// has no closing tag.
			if (this._fileHasUrls)
			{
				this.EndFile(writer);
			}
		}

		private void SetLimitIds()
		{
			// Every later call to SetLimitIds uses the _queryDownloads flag, so it must be set
			// before this call.
			this._maxId = this._databaseSession.Query<long>(new XmlSitemapGetMaxIdQuery(this.Settings, this._queryDownloads));

			if (this._maxId == 0)
			{
				return;
			}

			this._minId = this._databaseSession.Query<long>(new XmlSitemapGetMinIdQuery(this.Settings, this._queryDownloads));

			if (this._minId == 0)
			{
				return;
			}

			this._startId = this._minId;
			this._endId = this._minId + Interval;
			// Resetting this to 0 makes the downloads pass start again rather than reuse the page
			// pass's last id.
			this._maxProcessedId = 0;
		}

		private void WriteIndexFile(TextWriter writer)
		{
			this._builder = new StringBuilder();
			this._builder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><!--Generated by Dalrotix-->\n<sitemapindex xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\n");

			foreach (string sitemapUrl in this.Sitemaps)
			{
				// Index entries are the crawl's root url plus the file name, so the files are
				// expected to sit at the site root.
				this._builder.AppendFormat(
					"\t<sitemap>\n\t\t<loc>{0}/{1}</loc>\n\t</sitemap>\n", this._websiteAuditCrawl.Url.TrimEnd('/'), sitemapUrl);
			}

			this._builder.Append("</sitemapindex>\n");

			writer.Write(this._builder);
		}

		private void EndFile(TextWriter writer)
		{
			writer.WriteLine("</urlset>");
		}

		private void StartFile()
		{
			this._builder = new StringBuilder();
			this._builder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><!--Generated by Dalrotix-->\n");

			if (this.Settings.IncludeImages && !this._queryDownloads)
			{
				this._builder.Append("<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\" xmlns:image=\"http://www.google.com/schemas/sitemap-image/1.1\">\n");
			}
			else
			{
				this._builder.Append("<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\n");
			}

			this._urlsInSitemap = 0;
			this._fileHasUrls = false;
		}

		private void WriteFile(Action<TextWriter> writeData)
		{
			try
			{
				// OpenOrCreate does not truncate an existing file. A clean folder is made in
				// Generate, so each path is new.
				using (FileStream fs = new FileStream(this._filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
				using (BufferedStream bs = new BufferedStream(fs))
				using (TextWriter writer = new StreamWriter(bs, Encoding.UTF8, 512))
				{
					writeData(writer);
					bs.Flush();
					writer.Flush();
					fs.Flush();
				}
			}
			catch (OperationCanceledException)
			{
			}
		}
	}

	/// <summary>
	/// Same limits and defaults as XmlSitemapGeneratorSettings, plus ReportQuerySettings.
	/// </summary>
	internal class ExplorerXmlSitemapGeneratorSettings
	{
		private const int UrlsPerSitemapLimit = 50000;

		public long WebsiteAuditCrawlId { get; set; }
		public List<CrawlSource> CrawlSources { get; set; }
		/// <summary>
		/// Falls back to Crawler when the list is null or empty.
		/// </summary>
		public CrawlSource CrawlSource => this.CrawlSources?.FirstOrDefault() ?? CrawlSource.Crawler;
		public bool IncludeDownloadsSitemap { get; set; }
		public bool IncludeImages { get; set; }
		public int MaxImageIncomingReferences { get; set; } = 3; // default to showing images with three or less incoming references.
		public List<string> ImageCdnUrls { get; set; }
		public bool IncludeImageTitleTag { get; set; } = true;
		public bool IncludePriorityTag { get; set; }
		public List<UrlPriority> UrlDepthPriorities { get; set; }
		public bool IncludeLastModifiedTag { get; set; }
		public DateTime DefaultLastModifiedDate { get; set; }
		public bool UseHeaderForLastModified { get; set; } = true;
		public bool IncludeChangeFrequencyTag { get; set; }
		public UrlChangeFrequencySetting UrlChangeFrequencySetting { get; set; } = UrlChangeFrequencySetting.UseDefault;
		public UrlChangeFrequency DefaultChangeFrequency { get; set; } = UrlChangeFrequency.Daily;
		public List<UrlDepthChangeFrequency> UrlDepthChangeFrequencies { get; set; }
		private int _maxUrlsPerSitemap = UrlsPerSitemapLimit;
		public int MaxUrlsPerSitemap
		{
			get => this._maxUrlsPerSitemap;
			// Values above 50000 are clamped to 50000. Lower values, including zero or negatives,
			// are kept as given, and any of them ends a file after its first url.
			set => this._maxUrlsPerSitemap = value > UrlsPerSitemapLimit ? UrlsPerSitemapLimit : value;
		}
		public string SaveDirectoryPath { get; set; }
		public ReportQuerySettings<UrlResource> ReportQuerySettings { get; set; }
	}

	/// <summary>
	/// Defines settings required to generate the sitemaps.
	/// </summary>
	public class XmlSitemapGeneratorSettings
	{
		private const int UrlsPerSitemapLimit = 50000;

		/// <summary>Gets or sets the website audit crawl id.</summary>
		/// <value>The website audit crawl id.</value>
		public long WebsiteAuditCrawlId { get; set; }
		/// <summary>Gets or sets the crawl sources.</summary>
		/// <value>The crawl sources.</value>
		public List<CrawlSource> CrawlSources { get; set; }
		public CrawlSource CrawlSource => this.CrawlSources?.FirstOrDefault() ?? CrawlSource.Crawler;
		/// <summary>Gets or sets a value indicating whether to create a downloads sitemap.</summary>
		/// <value>Whether to create a downloads sitemap.</value>
		public bool IncludeDownloadsSitemap { get; set; }
		/// <summary>Gets or sets a value indicating whether to include images.</summary>
		/// <value>Whether to include images.</value>
		public bool IncludeImages { get; set; }
		/// <summary>Gets or sets an image threshold for incoming references..</summary>
		/// <value>Image references.</value>
		public int MaxImageIncomingReferences { get; set; } = 3; // default to showing images with three or less incoming references.
		/// <summary>Gets or sets an existing list of CDN urls to base images to link to.</summary>
		/// <value>The image CDN urls.</value>
		public List<string> ImageCdnUrls { get; set; }
		/// <summary>Gets or sets whether to include image alt tags as title.</summary>
		/// <value>Whether to include image alt tags.</value>
		public bool IncludeImageTitleTag { get; set; } = true;
		/// <summary>Gets or sets a value indicating whether to include priority tags.</summary>
		/// <value>Whether to include priority tags.</value>
		public bool IncludePriorityTag { get; set; }
		/// <summary>Gets or sets url's and their priorities.</summary>
		/// <value>The url's and their priorities.</value>
		public List<UrlPriority> UrlDepthPriorities { get; set; }
		/// <summary>Gets or sets a value indicating whether to include the last modified tags.</summary>
		/// <value>Whether to include the last modified tags.</value>
		public bool IncludeLastModifiedTag { get; set; }
		/// <summary>Gets or sets the default last modified date.</summary>
		/// <value>The default last modified date.</value>
		public DateTime DefaultLastModifiedDate { get; set; }
		/// <summary>Gets or sets a value indicating whether to use the date from the header for the last modified date.</summary>
		/// <value>Whether to use the date from the header for the last modified date.</value>
		public bool UseHeaderForLastModified { get; set; } = true;
		/// <summary>Gets or sets a value indicating whether to include the change frequency tags.</summary>
		/// <value>Whether to include the change frequency tags.</value>
		public bool IncludeChangeFrequencyTag { get; set; }
		/// <summary>Gets or sets the method used to find a url's change frequency.</summary>
		/// <value>The method used to find a url's change frequency.</value>
		public UrlChangeFrequencySetting UrlChangeFrequencySetting { get; set; } = UrlChangeFrequencySetting.UseDefault;
		/// <summary>Gets or sets the default change frequency.</summary>
		/// <value>The default change frequency.</value>
		public UrlChangeFrequency DefaultChangeFrequency { get; set; } = UrlChangeFrequency.Daily;
		/// <summary>Gets or sets url's depth based change frequencies.</summary>
		/// <value>The url's depth based change frequencies.</value>
		public List<UrlDepthChangeFrequency> UrlDepthChangeFrequencies { get; set; }

		private int _maxUrlsPerSitemap = UrlsPerSitemapLimit;
		/// <summary>
		/// Gets or sets the max urls per sitemap, the default is <see cref="XmlSitemapGeneratorSettings.UrlsPerSitemapLimit"/>.
		/// </summary>
		/// <value>The max url per sitemap, the default is 50,000.</value>
		public int MaxUrlsPerSitemap
		{
			get => this._maxUrlsPerSitemap;
			// Values above 50000 are clamped to 50000. Lower values are kept, so 0 gives one url
			// per file.
			set => this._maxUrlsPerSitemap = value > UrlsPerSitemapLimit ? UrlsPerSitemapLimit : value;
		}
		/// <summary>Gets or sets the save directory path.</summary>
		/// <value>The save directory path.</value>
		public string SaveDirectoryPath { get; set; }
	}
}
