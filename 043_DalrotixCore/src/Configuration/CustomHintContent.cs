/*
 * Holds one hint's identifier, title and description as settable strings.
 */
namespace Dalrotix.Core.Configuration
{
    public class CustomHintContent
    {
        public string HintId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
