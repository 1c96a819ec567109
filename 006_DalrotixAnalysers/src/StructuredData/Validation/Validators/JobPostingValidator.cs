/*
 * Checks JobPosting objects as a Google feature. TypeRules marks the core fields required, and its
 * callbacks test employmentType against a fixed list and recommend unitText on a QuantitativeValue
 * salary. ValidateObject adds checks that span several properties. A TELECOMMUTE job is expected
 * to state applicantLocationRequirements, each jobLocation must be an object, and its address
 * object needs addressCountry. Requirement objects get their recommended fields, and
 * experienceInPlaceOfEducation set to true makes both requirement properties required on the
 * posting.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class JobPostingValidator()
	: GoogleStructuredDataValidator(TypeRules, "JobPosting", "Job Posting", true)
{
	#region Public Properties

	internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

	#endregion

	#region Private Methods

	private static void ValidateEmploymentType(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
	{
		// The value must match an entry in EmploymentTypes exactly, including case: "FULL_TIME"
		// passes, while "full_time" or "Full-time" gets InvalidEmploymentType. Object values and
		// properties already in error are skipped.
		if (property is not null && property.Object is null && !property.Error.HasValue && property.Value is not null
		    && !EmploymentTypes.Contains(property.Value.ToString() ?? string.Empty))
		{
			property.Error = ErrorType.InvalidEmploymentType;
		}
	}
	
	private static void ValidateBaseSalary(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
	{
		// Only a value that is an object whose types include QuantitativeValue gets the unitText
		// recommendation; a plain number under value gets nothing here.
		if (property.Object?.FindProperty("value", StringComparison.OrdinalIgnoreCase)?.Object is
		    {
		    } quantitativeValue
		    && quantitativeValue.TypeSubTypesOrNull?.Contains("QuantitativeValue") == true)
		{
			validator.AddMissingNestedRules(quantitativeValue, SalaryValueRules);
		}
	}

	/// <summary>
	/// Every jobLocation property is visited, since a posting can list several; the name match is
	/// ordinal.
	/// </summary>
	private void CheckJobLocations(StructuredDataObject jobPosting)
	{
		foreach (var property in jobPosting.Properties)
		{
			if (property.Name.Equals("jobLocation", StringComparison.Ordinal))
			{
				// A text location is flagged and skips the address step; a property already in
				// error keeps its error.
				if (property is { Object: null, Value: not null }
				    && !property.Error.HasValue)
				{
					property.Error = ErrorType.BreaksGoogleGuidelines;
					continue;
				}

				// Only an address given as an object gets addressCountry required; a text address
				// gets no nested rules.
				if (property.Object?.FindProperty("address", StringComparison.OrdinalIgnoreCase)?.Object is { } address)
					AddMissingNestedRules(address, JobLocationAddressRules);
			}
		}
	}
	
	protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
	{
		var prop = @object.FindProperty("jobLocationType", StringComparison.OrdinalIgnoreCase);
		// The match is exact but case-insensitive, so "telecommute" counts and "TELECOMMUTE_ONLY"
		// does not.
		if (prop?.Value != null && prop.Value.ToString().Equals("TELECOMMUTE", StringComparison.OrdinalIgnoreCase) &&
		    !@object.HasProperty("applicantLocationRequirements", StringComparison.OrdinalIgnoreCase))
		{
			AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "applicantLocationRequirements");
		}
		
		// Google have a mixture of `jobLocation` and `applicantLocationRequirements`,
		// but really we just need one or the other
		CheckJobLocations(@object);

		AddMissingRequirementRules(@object, "educationRequirements", EducationRequirementsRules);
		AddMissingRequirementRules(@object, "experienceRequirements", ExperienceRequirementsRules);

		// experienceInPlaceOfEducation = true
		if (string.Equals(
					@object.FindProperty("experienceInPlaceOfEducation",
							StringComparison.OrdinalIgnoreCase)?.Value
							?.ToString(), "true",
					StringComparison.OrdinalIgnoreCase))
		{
			
			// These rules are applied to the posting itself, not to a nested object, which makes
			// both requirement properties required fields.
			AddMissingNestedRules(@object, ExperienceInPlaceOfEducationRules);
		}
	}

	/// <summary>
	/// Gives the rules to each property named exactly name that holds an object; text values, such
	/// as a plain description, are skipped.
	/// </summary>
	private void AddMissingRequirementRules(StructuredDataObject jobPosting, string name, ValidatorProperty[] rules)
	{
		foreach (var property in jobPosting.Properties)
		{
			if (property.Object is not null && property.Name.Equals(name, StringComparison.Ordinal))
				AddMissingNestedRules(property.Object, rules);
		}
	}

	#endregion

	#region Private Fields

	private static readonly ValidatorProperty[] TypeRules =
	[
		Required("datePosted"),
		Required("description"),
		Required("hiringOrganization", "Organization"),
		Required("title"),

		Recommended("validThrough"),
		Recommended("baseSalary", "MonetaryAmount",
			ValidateBaseSalary),
		Recommended("employmentType",
			validate: ValidateEmploymentType),
		Recommended("identifier"),
		Recommended("jobLocationType"),
		Recommended("directApply"),
		
		Required("jobLocation|applicantLocationRequirements")
	];

	private static readonly ValidatorProperty[] JobLocationAddressRules =
	[
		Required("addressCountry")
	];

	private static readonly ValidatorProperty[] SalaryValueRules =
	[
		Recommended("unitText")
	];

	private static readonly ValidatorProperty[] EducationRequirementsRules =
	[
		Recommended("credentialCategory")
	];

	private static readonly ValidatorProperty[] ExperienceRequirementsRules =
	[
		Recommended("monthsOfExperience")
	];

	private static readonly ValidatorProperty[] ExperienceInPlaceOfEducationRules =
	[
		Required("educationRequirements"),
		Required("experienceRequirements")
	];

	/// <summary>
	/// The salary entry uses the dotted key "baseSalary.value". This dictionary sits after the
	/// arrays it holds because static fields initialise in text order.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested = new Dictionary<string, ValidatorProperty[]>
	{
		["baseSalary.value"] = SalaryValueRules,
		["educationRequirements"] = EducationRequirementsRules,
		["experienceRequirements"] = ExperienceRequirementsRules
	};

	/// <summary>
	/// The set is built with an ordinal comparer, so lookups are case-sensitive.
	/// </summary>
	private static readonly FrozenSet<string> EmploymentTypes = new[]
	{
		"FULL_TIME",
		"PART_TIME",
		"CONTRACTOR",
		"TEMPORARY",
		"INTERN",
		"VOLUNTEER",
		"PER_DIEM",
		"OTHER"
	}.ToFrozenSet(StringComparer.Ordinal);

	#endregion
}
