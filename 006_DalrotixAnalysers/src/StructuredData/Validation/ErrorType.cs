using System.ComponentModel;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Analysers.StructuredData.Validation;

/// <summary>
/// Represents structured data validation errors.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<ErrorType>))]
public enum ErrorType
{
	/// <summary>
	/// JSON script broken.
	/// </summary>
	[Description("JSON script broken")] JsonBroken = 100,

	/// <summary>
	/// Not a recognised schema type.
	/// </summary>
	[Description("Not a recognised schema type")] InvalidType = 101,

	/// <summary>
	/// Not a recognised schema property.
	/// </summary>
	[Description("Not a recognised schema property")] InvalidProperty = 102,

	/// <summary>
	/// Not a valid property for this type.
	/// </summary>
	[Description("Not a valid property for this type")] InvalidDomainInclude = 103,

	/// <summary>
	/// Not a valid property data type.
	/// </summary>
	[Description("Not a valid property data type")] InvalidRangeInclude = 104,

	/// <summary>
	/// Missing schema type.
	/// </summary>
	[Description("Missing schema type")] MissingType = 105,

	/// <summary>
	/// Incorrect schema enumeration value.
	/// </summary>
	[Description("Incorrect schema enumeration value")] IncorrectEnumeration = 106,

	/// <summary>
	/// Empty property value.
	/// </summary>
	[Description("Empty property value")] FieldMissingValue = 107,

	/// <summary>
	/// Invalid value for the data type.
	/// </summary>
	[Description("Invalid property value data type")] InvalidDataType = 108,

	/// <summary>
	/// Property has been superseded.
	/// </summary>
	[Description("Property has been superseded")] SupercededProperty = 109,

	/// <summary>
	/// Invalid boolean format.
	/// </summary>
	[Description("Invalid boolean format")] InvalidBooleanValue = 110,

	/// <summary>
	/// Invalid date time format.
	/// </summary>
	[Description("Invalid DateTime format")] InvalidDateTimeValue = 111,

	/// <summary>
	/// Invalid float format.
	/// </summary>
	[Description("Invalid Float format")] InvalidFloatValue = 112,

	/// <summary>
	/// Invalid number format.
	/// </summary>
	[Description("Invalid Number format")] InvalidNumberValue = 113,

	/// <summary>
	/// Invalid integer format.
	/// </summary>
	[Description("Invalid Integer format")] InvalidIntegerValue = 114,

	/// <summary>
	/// Invalid quantity format.
	/// </summary>
	[Description("Invalid Quantity format")] InvalidQuantityValue = 115,

	/// <summary>
	/// Invalid mass format.
	/// </summary>
	[Description("Invalid Mass format")] InvalidMassValue = 116,

	/// <summary>
	/// Invalid energy format.
	/// </summary>
	[Description("Invalid Energy format")] InvalidEnergyValue = 117,

	/// <summary>
	/// Invalid distance format.
	/// </summary>
	[Description("Invalid Distance format")] InvalidDistanceValue = 118,

	/// <summary>
	/// Invalid ISO-8601 Duration format.
	/// </summary>
	[Description("Invalid ISO-8601 Duration format")] InvalidDurationValue = 119,

	/// <summary>
	/// Invalid URL format.
	/// </summary>
	[Description("Invalid URL format")] InvalidUrlValue = 120,

	/// <summary>
	/// Schema type uses incorrect case.
	/// </summary>
	[Description("Schema type uses incorrect case")] IncorrectTypeCase = 121,

	/// <summary>
	/// Schema property uses incorrect case.
	/// </summary>
	[Description("Schema property uses incorrect case")] IncorrectPropertyCase = 122,

	/// <summary>
	/// Missing @context.
	/// </summary>
	[Description("Missing schema.org @context")] MissingContext = 123,

	/// <summary>
	/// Missing required property.
	/// </summary>
	[Description("Missing required property")] RequiredProperty = 200 + 3,

	/// <summary>
	/// The error breaks one of Google's guidelines and could cause sanctions for the website.
	/// </summary>
	[Description("Breaks Google's guidelines")] BreaksGoogleGuidelines = 200 + 4,

	/// <summary>
	/// Not a valid ISO 3166-1 alpha-2 country code.
	/// </summary>
	[Description("Not a valid ISO 3166-1 alpha-2 country code")] IncorrectCountyCode = 200 + 6,

	/// <summary>
    /// All items pointing to a url.
    /// </summary>
    [Description("All items must point to the same URL")] MustPointToSameUrl = 200 + 7,

	/// <summary>
    /// Missing suggested property.
    /// </summary>
    [Description("Missing property: 'offers', 'review' or 'aggregateRating'")] ShouldSpecifyOffersReviewOrAggregateRating = 200 + 9,

	/// <summary>
    /// Contains HTML.
    /// </summary>
    [Description("Name contains HTML")] ContainsHtml = 200 + 10,

	/// <summary>
    /// Item list item position first element is not 1.
    /// </summary>
    [Description("First item position value is not 1")] FirstPostionMustBeOne = 200 + 11,

	/// <summary>
    /// Item list item positions are not consecutive.
    /// </summary>
    [Description("List items positions are not consecutive")] ItemListElementPostionNotConsecutive = 200 + 12,

	/// <summary>
    /// Category of a software application is not one of the valid values.
    /// </summary>
    [Description("Incorrect software application category")] IncorrectCategory = 200 + 13,

	/// <summary>
    /// Search action can not be outside the website entity.
    /// </summary>
    [Description("SearchAction not nested in WebSite entity")] NotInsideWebsiteEntity = 200 + 14,

	/// <summary>
    /// Invalid review type.
    /// </summary>
    [Description("Invalid review type")] InvalidReviewType = 200 + 15,

	/// <summary>
    /// Invalid URL format.
    /// </summary>
    [Description("Invalid URL format")] IdMustBeValidUri = 200 + 16,

	/// <summary>
    /// Is not a day of the week.
    /// </summary>
    [Description("Must be a day of the week")] NotDayOfWeek = 200 + 17,

	/// <summary>
    /// Price attribute is not a decimal number.
    /// </summary>
    [Description("Price property is not a decimal number")] InvalidPrice = 200 + 18,

	/// <summary>
    /// Course provider(s) not an Organization.
    /// </summary>
    [Description("Course provider is not an Organization")] CourseProviderIsNotAnOrganization = 200 + 20,

	/// <summary>
    /// No admissions contactPoint present.
    /// </summary>
    [Description("No admissions contactPoint present")] ContactPointMustBeAdmissions = 200 + 21,

	/// <summary>
    /// Incorrect event time range.
    /// </summary>
    [Description("Incorrect event time range")] IncorrectEventTimeRange = 200 + 22,

	/// <summary>
    /// Incorrect event location name.
    /// </summary>
    [Description("Location name matches event name")] IncorrectEventLocationName = 200 + 23,

	/// <summary>
    /// The event status is not set as RESCHEDULED.
    /// </summary>
    [Description("Event status is not set as EventRescheduled")] EventStatusMustBeRescheduled = 200 + 24,

	/// <summary>
    /// Location is not a city, state or country.
    /// </summary>
    [Description("location is not: 'city', 'state' or 'country'")] IncorrectLocationType = 200 + 25,

	/// <summary>
    /// Annual or monthly salary is not set as MonetaryAmountDistribution.
    /// </summary>
    [Description("sstimatedSalary is not set as MonetaryAmountDistribution type")]
	MissingMonetaryAmountDistribution = 200 + 26,

	/// <summary>
	/// Accepted and suggested answers are equal.
	/// </summary>
	[Description("acceptedAnswer matches suggestedAnswer")]
	AcceptedAndSuggestedAnswersAreEqual = 200 + 28,

	/// <summary>
	/// Answer count is not zero.
	/// </summary>
	[Description("answerCount is not zero")] AnswerCountMustBeZero = 229,

	/// <summary>
	/// Both xpath and cssSelector are used.
	/// </summary>
	[Description("cssSelector and xPath both used")]
	CssSelectorAndXpathFound = 230,

	/// <summary>
	/// Value of "answerCount" does not match the number of answers.
	/// </summary>
	[Description("answerCount does not match number of answers")]
	AnswerCountMismatch = 231,

	/// <summary>
	/// Property value must be a MonetaryAmount type.
	/// </summary>
	[Description("Must be a MonetaryAmount type")]
	MustBeAMonetaryAmount = 200 + 32,

	/// <summary>
	/// Property value must be of type 'Brand'.
	/// </summary>
	[Description("Type must be Brand")]
	TypeMustBeBrand = 233,

	/// <summary>
	/// Invalid item condition.
	/// </summary>
	[Description("Invalid ItemCondition")]
	InvalidItemCondition = 234,

	/// <summary>
	/// Invalid unit.
	/// </summary>
	[Description("Invalid Unit")]
	InvalidUnit = 235,

	/// <summary>
	/// Value must be of type 'QuantitativeValue'.
	/// </summary>
	[Description("Type must be QuantitativeValue")]
	TypeMustBeQuantitativeValue = 236,

	/// <summary>
	/// Value must be of type 'Offer'.
	/// </summary>
	[Description("Type must be Offer")]
	TypeMustBeOffer = 237,

	/// <summary>
	/// Invalid availability.
	/// </summary>
	[Description("Invalid Availability")]
	InvalidAvailability = 238,

	/// <summary>
	/// Invalid drive wheel configuration.
	/// </summary>
	[Description("Invalid DriveWheelConfiguration")]
	InvalidDriveWheelConfiguration = 239,

	/// <summary>
	/// Value must be of type 'EngineSpecification'.
	/// </summary>
	[Description("Type must be EngineSpecification")]
	TypeMustBeEngineSpecification = 240,

	/// <summary>
	/// Category for accepted payment methods is not one of the valid values.
	/// </summary>
	[Description("Invalid ExpectsAcceptanceOf Category")]
	InvalidExpectsAcceptanceOfCategory = 241,

	/// <summary>
	/// Object must contain at least two ListItem objects.
	/// </summary>
	[Description("BreadcrumbList has fewer than two ListItems")]
	BreadcrumbNeedsTwoListItems = 242,

	/// <summary>
	/// Description must be from 50 to 5000 characters long.
	/// </summary>
	[Description("Description is not between 50 and 5000 characters")]
	DatasetDescriptionLength = 243,

	/// <summary>
	/// Education Question Type must be of Flashcard.
	/// </summary>
	[Description("eduQuestionType is not Flashcard")]
	EduQuestionTypeMustBeFlashcard = 244,

	/// <summary>
	/// Question can not have more than one acceptedAnswer element.
	/// </summary>
	[Description("Question has more than one acceptedAnswer")]
	MultipleAcceptedAnswers = 245,

	/// <summary>
	/// HTML selection must be on 'cssSelector' for class selector.
	/// </summary>
	[Description("cssSelector is not a class selector")]
	CssSelectorMustBeClassSelector = 246,

	/// <summary>
	/// Vacation rental must have a minimum of 8 images.
	/// </summary>
	[Description("Vacation rental has fewer than 8 images")]
	VacationRentalTooFewImages = 247,

	/// <summary>
	/// Coordinates with less than 5 decimal point precision of latitude and longitude used.
	/// </summary>
	[Description("Coordinate has fewer than 5 decimal places")]
	CoordinatePrecisionTooLow = 248,

	/// <summary>
	/// Clip startOffset must be unique to each Clip.
	/// </summary>
	[Description("Another clip has the same startOffset")]
	ClipStartOffsetNotUnique = 249,

	/// <summary>
	/// Publisher logo below minimum dimensions of 112px by 112px.
	/// </summary>
	[Description("Logo is smaller than 112x112px")]
	LogoTooSmall = 250,

	/// <summary>
	/// Rating value is not a number or fraction, or percentage.
	/// </summary>
	[Description("ratingValue is not a number, fraction or percentage")]
	InvalidRatingValue = 251,

	/// <summary>
	/// Currency is not a valid 3-letter ISO 4217 code.
	/// </summary>
	[Description("Not a three-letter ISO 4217 currency code")]
	InvalidCurrencyCode = 252,

	/// <summary>
	/// Pros and Cons values must consist of two or more statements.
	/// </summary>
	[Description("Fewer than two pros and cons statements")]
	ProsAndConsNeedTwoStatements = 253,

	/// <summary>
	/// The value of the 'position' field must be a positive integer, starting at one.
	/// </summary>
	[Description("Position must be a whole number from 1")]
	CarouselPositionNotPositiveInteger = 254,

	/// <summary>
	/// (Carousel) The 'url' property must be unique among 'ListItem' objects.
	/// </summary>
	[Description("All URLs in the list must be unique")]
	CarouselUrlsNotUnique = 255,

	/// <summary>
	/// 24-hour time must be entered as hh:mm or hh:mm:ss.
	/// </summary>
	[Description("Invalid time format: use hh:mm or hh:mm:ss")]
	InvalidTimeValue = 256,

	/// <summary>
	/// Container must have at least two 'ListItem' objects.
	/// </summary>
	[Description("ItemList has fewer than two ListItems")]
	CarouselNeedsTwoListItems = 257,

	/// <summary>
	/// (Carousel) 'ListItem' object must be of the same type as the container parent.
	/// </summary>
	[Description("Items in the list are not all of one type")]
	CarouselItemsNotOneType = 258,

	/// <summary>
	/// Course list (carousel) must contain a minimum of 3 courses.
	/// </summary>
	[Description("Course list has fewer than three courses")]
	CarouselNeedsThreeCourses = 259,

	/// <summary>
	/// Missing recommended property.
	/// </summary>
	[Description("Missing recommended property (optional)")]
	RecommendedProperty = 300 + 1,

	/// <summary>
	/// Url scheme must be present (for example http)
	/// </summary>
	[Description("URL is not absolute")] UrlShouldBeAbsolute = 300 + 4,

	/// <summary>
	/// Deprecated property.
	/// </summary>
	[Description("Deprecated property")] DeprecatedProperty = 300 + 5,

	/// <summary>
	/// Missing recommended high resolution images, Search and Assistant features will just work better if
	/// you provide high resolution images.
	/// </summary>
	[Description("For best results, provide multiple high-resolution images")]
	HighResolutionImagesMissing = 300 + 6,

	/// <summary>
	/// priceRange must be less than 100 characters to be eligible for use in Search features.
	/// </summary>
	[Description("Must be less than 100 characters to be eligible for use in Search features")]
	PriceRangeGreaterThen100Characters = 300 + 7,

	/// <summary>
	/// Invalid start offset timestamp.
	/// </summary>
	[Description("Missing or invalid seconds to skip to")]
	InvalidStartOffsetTimestamp = 300 + 8,

	/// <summary>
	/// Use a value that is currently supported.
	/// </summary>
	[Description("Invalid Type")] InvalidLearningResourceType = 300 + 9,

	/// <summary>
	/// Learning resource video requires one of educationalLevel, educationalAlignment,
	/// learningResourceType.
	/// </summary>
	[Description(
		"You must provide at least one of the following properties: educationalLevel, educationalAlignment, or learningResourceType.")]
	InvalidLearningResourceVideo = 300 + 10,

	/// <summary>
	/// GTIN must contain only numbers.
	/// </summary>
	[Description("GTIN must be a number")] InvalidGTIN = 300 + 11,

	/// <summary>
	/// In addition to contentUrl, at least one of the following properties must be provided: 'creator', 'creditText',
	/// 'copyright notice' or 'license'.
	/// </summary>
	[Description(
		"In addition to contentUrl, you must include one of the following " +
		"properties: creator, creditText, copyrightNotice or license")]
	ImageMustContainCreatorCreditCopywriteOrLicense = 300 + 12,

	/// <summary>
	/// Employment type must be of the following: CONTRACTOR, TEMPORARY, PART_TIME, INTERN, FULL_TIME, PER_DIEM,
	/// OTHER, VOLUNTEER, PERMANENT or FELLOW.
	/// </summary>
	[Description("employmentType is not one of Google's values")]
	InvalidEmploymentType = 300 + 13,

	/// <summary>
	/// Unsupported interaction type.
	/// </summary>
	[Description("interactionType is not one that Google supports")]
	UnsupportedInteractionType = 300 + 14,

	/// <summary>
	/// Text where Entity is expected.
	/// </summary>
	[Description("Text given where Google expects an entity (for example a Person or Organization)")]
	TextWhereEntityExpected = 300 + 15,

	/// <summary>
	/// Event time must be all day, midnight or 23:59:59.
	/// </summary>
	[Description("Event time is midnight or 23:59:59")]
	EventTimeNotKnown = 300 + 16
}
