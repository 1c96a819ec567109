/*
 * Response body carrying a list of hints, each holding an id, a section, a title and a
 * description.
 */
namespace Dalrotix.Core.Api.Responses.Hints;

public class FetchHintDescriptionsResponse
{
    public class Hint
    {
        public string HintId { get; set; }
        public string Section { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }

    public List<Hint> Hints { get; set; }
}
