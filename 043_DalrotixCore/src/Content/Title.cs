namespace Dalrotix.Core.Content
{
	internal class Title
	{
		public string Text { get; set; }

		public int? Count { get; set; }
	}
}
