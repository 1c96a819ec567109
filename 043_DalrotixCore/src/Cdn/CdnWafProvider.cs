/*
 * Flags enum naming CDN and web-application-firewall providers, each with a display description,
 * serialised to JSON by a string enum-member converter.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Cdn;

/// <summary>
/// Each member is a distinct power of two, so several providers can be combined in one value; for
/// example, Cloudflare | Fastly equals 5.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<CdnWafProvider>))]
[Flags]
public enum CdnWafProvider : long
{
	/// <summary>
	/// None is zero, the empty set, so HasFlag(None) is true for any value.
	/// </summary>
	[Description("None")]
	None = 0,
	[Description("Cloudflare")]
	Cloudflare = 1,
	[Description("Amazon CloudFront")]
	AmazonCloudFront = 2,
	[Description("Fastly")]
	Fastly = 4,
	[Description("Akamai")]
	Akamai = 8,
	[Description("Azure CDN")]
	AzureCdn = 16,
	[Description("Google Cloud CDN")]
	GoogleCloudCdn = 32,
	[Description("KeyCDN")]
	KeyCdn = 64,
	[Description("Bunny CDN")]
	BunnyCdn = 128,
	[Description("SiteGround CDN")]
	SiteGroundCdn = 256,
	[Description("Vercel")]
	Vercel = 512,
	[Description("Limelight Networks")]
	LimelightNetworks = 1024,
	[Description("CDN77")]
	Cdn77 = 2048,
	[Description("StackPath")]
	StackPath = 4096,
	[Description("Alibaba Cloud CDN")]
	AlibabaCloudCdn = 8192,
	[Description("Tencent Cloud CDN")]
	TencentCloudCdn = 16384,
	[Description("Imperva")]
	Imperva = 32768,
	[Description("Sucuri")]
	Sucuri = 65536,
	[Description("CacheFly")]
	CacheFly = 131072,
	[Description("Netlify")]
	Netlify = 262144,
	[Description("jsDelivr")]
	JsDelivr = 524288,
	[Description("DataDome")]
	DataDome = 1048576,
	[Description("F5 BIG-IP")]
	F5BigIp = 2097152,
	[Description("Barracuda")]
	Barracuda = 4194304,
	[Description("Fortinet FortiWeb")]
	FortiWeb = 8388608,
	[Description("Reblaze")]
	Reblaze = 16777216,
	[Description("Wallarm")]
	Wallarm = 33554432,
	[Description("Citrix NetScaler")]
	NetScaler = 67108864,
	/// <summary>
	/// Zenedge uses bit 27, and the long underlying type leaves room beyond bit 31 for more
	/// providers.
	/// </summary>
	[Description("Oracle Zenedge")]
	Zenedge = 134217728
}
