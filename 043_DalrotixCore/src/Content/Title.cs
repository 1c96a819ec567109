/*
 * Holds a title's text together with a nullable count.
 */
namespace Dalrotix.Core.Content
{
	public class Title
	{
		public string Text { get; set; }

		public int? Count { get; set; }
	}
}
