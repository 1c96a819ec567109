/*
 * Builds a case-insensitive set of host names from a newline-separated list and reports whether a
 * URI's host is in it. An entry whose host extraction throws is logged and skipped. With null,
 * empty or all-invalid input, HasHosts stays false.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Dalrotix.Common.Uris;
using Serilog;

namespace Dalrotix.Core.Crawler.Scheduling;

public sealed class HostLookup
{
	private readonly ILogger _logger;
	private  ImmutableHashSet<string> _hosts;

	public bool HasHosts { get; private set; }

	public HostLookup(
		ILogger logger,
		string? hosts)
	{
		ArgumentNullException.ThrowIfNull(logger);
		_logger = logger.ForContext(typeof(HostLookup));

		if (string.IsNullOrEmpty(hosts))
		{
			return;
		}

		SplitAndBuildHostList(hosts);
	}

	public bool ContainsHost(Uri uri)
	{
		// HasHosts is checked first because _hosts stays null when the constructor returns early.
		return HasHosts && uri != null && _hosts.Contains(uri.Host);
	}

	private void SplitAndBuildHostList(string hosts)
	{
		// CR and LF are separate separators, and empty pieces are dropped, so "a.com\r\nb.com"
		// yields two entries.
		var entries = hosts.Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries);
		if (entries.Length == 0) return;

		var hostSet = new HashSet<string>(
			StringComparer.InvariantCultureIgnoreCase);

		foreach (var entry in entries.AsSpan())
		{
			if (string.IsNullOrEmpty(entry)) continue;

			try
			{
				var host = UriHelper.ExtractHost(entry);
				if (string.IsNullOrEmpty(host)) continue;

				hostSet.Add(host);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error extracting host from list entry {Url}", entry);
			}
		}

		_hosts = hostSet.ToImmutableHashSet(
			StringComparer.InvariantCultureIgnoreCase);

		HasHosts = hostSet.Count > 0;
	}
}
