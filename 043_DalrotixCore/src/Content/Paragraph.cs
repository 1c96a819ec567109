/*
 * A paragraph is a list of sentences, created empty when constructed.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Content
{
	internal class Paragraph
	{
		public List<Sentence> Sentences { get; set; }

		public Paragraph()
		{
			Sentences = new List<Sentence>();
		}
	}
}
