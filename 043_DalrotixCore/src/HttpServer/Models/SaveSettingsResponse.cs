/*
 * Outcome of saving settings: a saved flag, a data-directory error message and per-field
 * validation errors.
 */
#nullable enable

using System.Collections.Generic;
using Dalrotix.Core.Configuration;

namespace Dalrotix.Core.HttpServer.Models;

public class SaveSettingsResponse
{
	public bool Saved { get; set; }

	public string? AuditDataDirectoryError { get; set; }

	public List<SettingsFieldError>? ValidationErrors { get; set; }
}
