using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Crawler;

/// <summary>
/// When a page is an orphan it means no internal links are found pointing to it when the link map is built.
/// 
/// If those same orphans are worthy of follow-up on (i.e. are canonicalised to, found to be a redirect of a page with links)
/// then they are marked as not orphans, but given an Isolated Reason enumerable. 
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<IsolatedReason>))]
public enum IsolatedReason
{
	/// <summary>
	/// Values are explicit so stored numbers stay fixed; new reasons take 8 upward.
	/// </summary>
	None = 0,
	FoundViaRedirect = 1,
	FoundViaCanonical = 2,
	FoundViaAlternate = 3,
	FoundViaNoindexFollow = 4,
	FoundViaIframe = 5,
	LinkedFromIsolated = 6,
	/// <summary>
	/// This is the last explicit value; insert nothing before it, or later numbers shift.
	/// </summary>
	Unkown = 7
}
