/*
 * Enumerates structured data validation problems, each with an explicit numeric code and a
 * readable message attached through the Description attribute. The codes sit in three bands. Codes
 * 100–122 cover broken JSON, unknown types or properties, and badly formatted values. Codes
 * 203–232 cover rule checks such as required properties, list positions and answer counts. Codes
 * 301–308 cover recommended properties and advisory notices. Every member has an explicit value,
 * so reordering members leaves the codes unchanged, while renaming a member keeps its number but
 * changes its ToString output.
 */
using System.ComponentModel;

namespace Dalrotix.StructuredData {
    public enum ErrorType {
        /// <summary>
        /// Enum.ToString yields the member name, not this text; the Description string can only be
        /// read by reflection, for example through the DescriptionAttribute on the enum field.
        /// </summary>
        [Description("JSON script broken")]
        JsonBroken = 100,
        [Description("Not a recognised schema type")]
        InvalidType = 101,
        [Description("Not a recognised schema property")]
        InvalidProperty = 102,
        [Description("Not a valid property for this type")]
        InvalidDomainInclude = 103,
        [Description("Not a valid property data type")]
        InvalidRangeInclude = 104,
        [Description("Missing schema type")]
        MissingType = 105,
        [Description("Incorrect schema enumeration value")]
        IncorrectEnumeration = 106,
        [Description("Empty property value")]
        FieldMissingValue = 107,
        [Description("Invalid property value data type")]
        InvalidDataType = 108,
        /// <summary>
        /// SupercededProperty (109) and DeprecatedProperty (305) are separate members with
        /// different codes and texts, in different bands.
        /// </summary>
        [Description("Property has been superseded")]
        SupercededProperty = 109,
        [Description("Invalid boolean format")]
        InvalidBooleanValue = 110,
        [Description("Invalid DateTime format")]
        InvalidDateTimeValue = 111,
        [Description("Invalid Float format")]
        InvalidFloatValue = 112,
        [Description("Invalid Number format")]
        InvalidNumberValue = 113,
        [Description("Invalid Integer format")]
        InvalidIntegerValue = 114,
        [Description("Invalid Quantity format")]
        InvalidQuantityValue = 115,
        [Description("Invalid Mass format")]
        InvalidMassValue = 116,
        [Description("Invalid Energy format")]
        InvalidEnergyValue = 117,
        [Description("Invalid Distance format")]
        InvalidDistanceValue = 118,
        [Description("Invalid ISO-8601 Duration format")]
        InvalidDurationValue = 119,
        [Description("Invalid URL format")]
        InvalidUrlValue = 120,
        [Description("Schema type uses incorrect case")]
        IncorrectTypeCase = 121,
        [Description("Schema property uses incorrect case")]
        IncorrectPropertyCase = 122,

        /// <summary>
        /// Numbering jumps from 122 to 203 and skips 205, 208, 219 and 227; casting one of those
        /// integers to ErrorType still succeeds, but the value has no member name, and
        /// Enum.IsDefined returns false for it.
        /// </summary>
        [Description("Missing required property")]
        RequiredProperty = 203,
        [Description("Breaks Google's guidelines")]
        BreaksGoogleGuidelines = 204,
        [Description("Not a valid ISO 3166-1 alpha-2 country code")]
        IncorrectCountyCode = 206,
        [Description("All items must point to the same URL")]
        MustPointToSameUrl = 207,
        [Description("Missing property: 'offers', 'review' or 'aggregateRating'")]
        ShouldSpecifyOffersReviewOrAggregateRating = 209,
        [Description("Name contains HTML")]
        ContainsHtml = 210,
        [Description("First item position value is not 1")]
        FirstPostionMustBeOne = 211,
        [Description("List items positions are not consecutive")]
        ItemListElementPostionNotConsecutive = 212,
        [Description("Incorrect software application category")]
        IncorrectCategory = 213,
        [Description("SearchAction not nested in WebSite entity")]
        NotInsideWebsiteEntity = 214,
        [Description("Invalid review type")]
        InvalidReviewType = 215,
        /// <summary>
        /// Has the same text, 'Invalid URL format', as InvalidUrlValue (120), so the description
        /// alone cannot tell the two apart; only the codes 120 and 216 do.
        /// </summary>
        [Description("Invalid URL format")]
        IdMustBeValidUri = 216,
        [Description("Must be a day of the week")]
        NotDayOfWeek = 217,
        [Description("Price property is not a decimal number")]
        InvalidPrice = 218,
        [Description("Course provider is not an Organization")]
        CourseProviderIsNotAnOrganization = 220,
        [Description("No admissions contactPoint present")]
        ContactPointMustBeAdmissions = 221,
        [Description("Incorrect event time range")]
        IncorrectEventTimeRange = 222,
        [Description("Location name matches event name")]
        IncorrectEventLocatioName = 223,
        [Description("Event status is not set as EventRescheduled")]
        EventStatusMustBeRescheduled = 224,
        [Description("location is not: 'city', 'state' or 'country'")]
        IncorrectLocationType = 225,
        [Description("sstimatedSalary is not set as MonetaryAmountDistribution type")]
        MissingMonetaryAmountDistribution = 226,
        [Description("acceptedAnswer matches suggestedAnswer")]
        AcceptedAndSuggestedAnswersAreEqual = 228,
        [Description("answerCount is not zero")]
        AnswerCountMustBeZero = 229,
        [Description("cssSelector and xPath both used")]
        CssSelectorAndXpathFound = 230,
        [Description("answerCount does not match number of answers")]
        AnswerCountMismatch = 231,
        [Description("Must be a MonetaryAmount type")]
        MustBeAMonetaryAmount = 232,

        /// <summary>
        /// The third band starts at 301 and skips 302 and 303.
        /// </summary>
        [Description("Missing recommended property (optional)")]
        RecommendedProperty = 301,
        [Description("URL is not absolute")]
        UrlShouldBeAbsolute = 304,
        [Description("Deprecated property")]
        DeprecatedProperty = 305,
        [Description("For best results, provide multiple high-resolution images")]
        HighResolutionImagesMissing = 306,
        [Description("Must be less than 100 characters to be eligible for use in Search features")]
        PriceRangeGreaterThen100Characters = 307,
        [Description("Missing or invalid seconds to skip to")]
        InvalidStartOffsetTimestamp = 308
    }
}
