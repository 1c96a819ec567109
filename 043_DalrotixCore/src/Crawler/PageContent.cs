/*
 * Holds a downloaded page's raw bytes, decoding details, decoded text and a lazily created
 * HtmlDocument. AddHtml creates that document on first use and overwrites its RenderedHtml on
 * later calls.
 */
using System.Text;
using Dalrotix.Core.Html;

namespace Dalrotix.Core.Crawler
{
	internal class PageContent
    {
        public PageContent()
        {
			
        }

		public byte[] Bytes { get; set; }
		public long DataLength { get; set; }
		public string CharSet { get; set; }
		public Encoding Encoding { get; set; }		
		public string Content { get; set; }

        public HtmlDocument HtmlDocument { get; set; }

        public void AddHtml(string html)
		{
			if (HtmlDocument == null)
				HtmlDocument = new HtmlDocument();

			HtmlDocument.RenderedHtml = html;
		}      
    }
}
