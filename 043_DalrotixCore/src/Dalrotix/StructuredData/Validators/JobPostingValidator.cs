/*
 * Checks JobPosting markup with a fixed rule set plus location rules chosen for each posting. The
 * constructor registers the fixed rules and snapshots them into _postingRules. ValidateObject then
 * clears the shared rule list, restores the snapshot, and adds either
 * applicantLocationRequirements or jobLocation depending on jobLocationType and on what the
 * posting already carries. Because the rule list is instance state rewritten on each call, the
 * rules in force are those set up by the most recent ValidateObject call.
 */
using System.Linq;

namespace Dalrotix.StructuredData.Validators
{
    internal class JobPostingValidator : GoogleStructuredDataValidator
    {
        // The rules set in the constructor; each call starts again from these.
        private readonly Core.StructuredData.ValidatorProperty[] _postingRules;

        public JobPostingValidator() : base("JobPosting", "Job Posting", true)
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "datePosted",
                Constraint = ValidationConstraint.Required,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "description",
                Constraint = ValidationConstraint.Required,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "hiringOrganization",
                Constraint = ValidationConstraint.Required,
                Thing = "Organization",
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "title",
                Constraint = ValidationConstraint.Required,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "validThrough",
                Constraint = ValidationConstraint.Required,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "baseSalary",
                Constraint = ValidationConstraint.Recommended,
                Thing = "MonetaryAmount",
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "employmentType",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "identifier",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "jobLocationType",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "directApply",
                Constraint = ValidationConstraint.Recommended,
            });

            // The snapshot must be taken after the last AddValidatorProperty call. A rule
            // registered after this line would be wiped by the first ClearRules and never
            // restored.
            _postingRules = Rules.ToArray();
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // Location rules from an earlier posting are dropped before this one's are added.
            ClearRules();
            foreach (var rule in _postingRules)
            {
                AddValidatorProperty(rule);
            }

            // Property names are matched ignoring case, and only the first jobLocationType is
            // read.
            var jobLocationType = @object.Properties.FirstOrDefault(p => p.Name.Equals("jobLocationType", System.StringComparison.InvariantCultureIgnoreCase));
            var hasApplicantLocationRequirements = @object.Properties.Any(p => p.Name.Equals("applicantLocationRequirements", System.StringComparison.InvariantCultureIgnoreCase));
            // The whole value text must equal TELECOMMUTE ignoring case, so telecommute matches
            // but a value with extra text around it does not. A missing or null jobLocationType
            // counts as not remote.
            var isTelecommute = jobLocationType?.Value != null && jobLocationType.Value.ToString().Equals("TELECOMMUTE", System.StringComparison.InvariantCultureIgnoreCase);

            // Properties added here apply to this posting only; the next call resets the list.
            if (isTelecommute)
            {
                AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
                {
                    Name = "applicantLocationRequirements",
                    Constraint = ValidationConstraint.Recommended,
                    Thing = "ApplicantLocationRequirementsValidator",
                });
            }

            // Worked cases: a TELECOMMUTE posting gets applicantLocationRequirements recommended
            // and no jobLocation rule. An on-site posting without applicantLocationRequirements
            // gets jobLocation as required. An on-site posting that already has
            // applicantLocationRequirements gets neither rule.
            if (!hasApplicantLocationRequirements && !isTelecommute)
            {
                AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
                {
                    Name = "jobLocation",
                    Constraint = ValidationConstraint.Required,
                    Thing = "Place",
                });
            }
        }
    }
}
