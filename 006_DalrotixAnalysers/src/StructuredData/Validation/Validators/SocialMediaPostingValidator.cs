/*
 * Reuses the discussion forum posting validation, with SocialMediaPostingRules, under the
 * SocialMediaPosting name.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class SocialMediaPostingValidator : DiscussionForumPostingValidator
{
    public SocialMediaPostingValidator()
        : base(SocialMediaPostingRules, "SocialMediaPosting")
    {
    }
}
