using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Chrome;

[JsonConverter(typeof(JsonStringEnumMemberConverter<ChromeDownloadStatus>))]
public enum ChromeDownloadStatus
{
	/// <summary>
	/// Values are explicit, and Checking is zero, so a default status reads as Checking.
	/// </summary>
	Checking = 0,
	Downloading = 1,
	Installed = 2,
}

/// <summary>
/// Categorised outcome of a failed Chrome browser launch. Persisted to
/// <c>ChromeExecutableEntity.SetupReason</c> and shared with
/// <c>ChromiumLaunchErrorClassifier</c> so the UI's display contract,
/// the supervisor's auto-trigger and the diagnostic selector all read the same field.
/// </summary>
public enum LaunchFailureReason
{
	/// <summary>
	/// None is zero, so an unset reason means no launch failure was classified.
	/// </summary>
	None,
	MissingExecutable,
	MissingIcuData,
	IcuDescriptorError,
	FileNotFound,
	Other,
	/// <summary>
	/// Browser files removed, locked or quarantined, as endpoint protection does; the audit scheduler
	/// points the user at the data folder's exclusion list for these.
	/// </summary>
	AntivirusOrFilesMissing,
	AntivirusOrDiskFull,
	AntivirusLocked,
	FilesQuarantined,
}
