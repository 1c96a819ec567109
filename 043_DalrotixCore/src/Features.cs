/*
 * Gates product features on the license type, which Create stores in a static field shared by
 * every caller, so each call replaces the value for the whole process. CanUseFeature reads that
 * field and sends each known feature name to a private check. Until Create has set a non-default
 * license type, CanUseFeature returns false for every name. The S3 export and JavaScript snippet
 * checks are public and also need a Team license plus a listed identifier.
 */
using Dalrotix.Core.HttpServer.Jwt;
using Dalrotix.License.Abstractions;

namespace Dalrotix.Core;

public class Features
{
    public const string HtmlTemplates = nameof(HtmlTemplates);
    public const string Breadcrumbs = nameof(Breadcrumbs);
    public const string ReferralProgram = nameof(ReferralProgram);
    public const string ConnectToServer = nameof(ConnectToServer);
    public const string ActAsServer = nameof(ActAsServer);
    public const string S3Exports = nameof(S3Exports);
    public const string LostAndFound = nameof(LostAndFound);
    public const string JavaScriptSnippets = nameof(JavaScriptSnippets);

    /// <summary>
    /// This is static, so the last Create call wins for all code that reads it, including any
    /// instance made earlier.
    /// </summary>
    static LicenseType _licenseType;
    private Features() { }
    private Features(LicenseType licenseType, int? userId = null, string userEmail = null)
    {
        _licenseType = licenseType;
    }
    /// <summary>
    /// Creating an instance has a process-wide effect, so this must run before the first
    /// CanUseFeature call, or every feature reads as disabled.
    /// </summary>
    public static Features Create(LicenseType licenseType, UserIdentity userIdentity = null)
    {
        return new Features(licenseType, userIdentity?.UserId, userIdentity?.Email);
    }
    /// <summary>
    /// Example: with a Team license, ActAsServer gives true, while any other non-default type gives
    /// false. A name that is not in the switch, such as "Foo", gives true once a license is loaded.
    /// </summary>
    public static bool CanUseFeature(string featureName)
    {
        // default state if license is not loaded yet is to disable feature until we know if we can enable it or not
        if (_licenseType == default)
        {
            return false;
        }

        // specific license gating only
        return featureName switch
        {
            LostAndFound => CanUseLostAndFound(),
            HtmlTemplates => CanUseHtmlTemplates(),
            Breadcrumbs => CanUseBreadcrumbs(),
            JavaScriptSnippets => CanUseBreadcrumbs(),
            ReferralProgram => CanReferralProgram(),
            ConnectToServer => CanConnectToServer(),
            ActAsServer => CanActAsServer(),
            _ => true
        };
    }

    private static bool CanReferralProgram()
    {
        return false;
    }
    private static bool CanConnectToServer()
    {
        return true; // allowed for now
    }
    private static bool CanUseLostAndFound()
    {
        // allowed for now
        return true;
    }

    private static bool CanUseHtmlTemplates()
    {
        return true; 
    }

    private static bool CanUseBreadcrumbs()
    {
        return true;
    }
    private static bool CanActAsServer()
    {
        // Of the private checks, this is the only one that depends on the stored license type.
        return _licenseType is LicenseType.Team;
    }
    
    /// <summary>
    /// Needs a Team license and one of five identifiers. The pattern match is exact and
    /// case-sensitive, so an upper-case form of a lower-case entry fails, and null gives false.
    /// </summary>
    public static bool CanUseJavaScriptSnippets(string cloudLicenseUuid)
    {
        if (_licenseType is LicenseType.Team
            && cloudLicenseUuid is 
                "276C8B0D8A0F47A18E92449C082B92EB"
                or "01983186b59e7af4b8107b1d690786de"
                or "019a92c53ac6754696293cbae3945130"
                or "019c283c052d73159f56a0f5b56b0d77"
                or "2A7F34D070744B2B863889FA7573B7DC")
        {
            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Needs a Team license and a subscription id that is exactly one of five values. Any other id,
    /// including 0, gives false.
    /// </summary>
    public static bool CanUseS3Exports(int subscriptionLicenseId)
    {
        if (_licenseType == LicenseType.Team && subscriptionLicenseId is 62295
                                                                          or 713144
                                                                          or 732024
                                                                          or 758607
                                                                          or 762120)
        {
            return true;
        }

        return false;

    }

    public static bool CanUseS3Exports(string cloudLicenseUuid)
    {
        if (_licenseType == LicenseType.Team)
        {
                // OrdinalIgnoreCase lets an identifier match whatever its letter case, unlike the
                // pattern match in CanUseJavaScriptSnippets. Null never equals a listed value.
                const StringComparison o = StringComparison.OrdinalIgnoreCase;

                if (string.Equals(cloudLicenseUuid,"276C8B0D8A0F47A18E92449C082B92EB", o)
                    || string.Equals(cloudLicenseUuid,"A9CC7705431041798B89404636E3B26D", o)
                    || string.Equals(cloudLicenseUuid,"89CC69F22BB2443E84A753A5C68E7692", o)
                    || string.Equals(cloudLicenseUuid,"3B2A7C8E67EC4C7BBBD3E1D51983C8E7", o)
                    || string.Equals(cloudLicenseUuid,"019c283c052d73159f56a0f5b56b0d77", o)
                    || string.Equals(cloudLicenseUuid,"2A7F34D070744B2B863889FA7573B7DC", o)
                    || string.Equals(cloudLicenseUuid, "EBFA102F03054BF7B1DC0E9970776298", o)
                    || string.Equals(cloudLicenseUuid, "01975664aadf7f6ea59d2aa8876a06b2", o)
                    || string.Equals(cloudLicenseUuid, "019dfeec065f7e299be131ce6a1f418a", o)
                   )
                {
                    return true;
                }
        }

        return false;
    }
}
