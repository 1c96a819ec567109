using System;
using System.Linq;
using System.Text;
using Dalrotix.Common.Extensions;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Abstractions.Common;

namespace Dalrotix.Core.Html
{
	public class HtmlFormatter
	{
		const string
			Indentation = "\t",
			NewLine = "\n";


		/// <summary>
		/// Private so the class is used only through its static methods.
		/// </summary>
		HtmlFormatter()
		{
		}


		public static string Format(string html)
		{
			return Format(QueryableHtmlDocumentFactory.ToQueryableHtmlDocument(html.AsMemory(), null));
		}


		/// <summary>
		/// Function to make html code readable by adding new lines as per DOM structure.
		/// </summary>
		/// <param name="dom">parsed DOM object.</param>
		/// <returns>neatly formatted html doc</returns>
		public static string Format(IQueryableHtmlDocument dom)
		{
			// store processed html
			StringBuilder html = new StringBuilder();

			// add doc type
			html.AppendLine("<!DOCTYPE html>");

			// DocumentType nodes are skipped; the doctype line above
			// is always emitted whatever the input holds.
			foreach (var child in dom.Document.Children)
			{
				if (child.NodeType == NodeType.DocumentType)
				{
					continue;
				}

				WriteNode(html, child, 0);
			}

			// return processed html
			return html.ToString();
		}


		public static string FormatFragment(IHtmlCollection<IElement> dom)
		{
			// store processed html
			StringBuilder html = new StringBuilder();


			foreach (var item in dom)
			{
				WriteNode(html, item, 0);
			}


			// return processed html
			return html.ToString();
		}
		

		/// <summary>
		/// Function to process and write node/element into the output string builder
		/// </summary>
		static void WriteNode(StringBuilder html, IElement element, int indentationLevel)
		{
			// On an exception, whatever this node already appended stays in the builder, and the
			// caller carries on with the next sibling.
			try
			{
				// validate node
				if (html == null)
				{
					return;
				}
				if (element == null)
				{
					return;
				}

				// a leaf node
				if (element.HasChildNodes == false)
				{
					// print text within tags
					if (string.Equals(element.NodeName, "#text", System.StringComparison.Ordinal))
					{
						if (element.NodeValue.IsNotNullOrEmpty())
						{
							var s = element.NodeValue.ConvertWhiteSpaceToSpaces();

							// Text is written only if the converted result is still non-empty.
							if (s.IsNotNullOrEmpty())
							{
								for (int i = 0; i < indentationLevel; i++)
								{
									html.Append(Indentation);
								}
								html.Append(s);
								html.Append(NewLine);
							}
						}
					}
					else
					{
						// Childless elements are written whole through OuterHtml on one line, e.g.
						// level 2 gives two tabs then the tag.
						for (int i = 0; i < indentationLevel; i++)
						{
							html.Append(Indentation);
						}

						// just print entire tag
						html.Append(element.OuterHtml);
						html.Append(NewLine);
					}
				}
				else
				{
					// indent as per current level
					for (int i = 0; i < indentationLevel; i++)
					{
						html.Append(Indentation);
					}

					// print tag name
					html.Append($"<{element.NodeName.ToLower()}");

					// print attributes
					if (element.Attributes != null)
					{
						foreach ((StringOrMemory attributeName, StringOrMemory value) in element.Attributes)
						{
							html.Append($" {attributeName}=\"{value}\"");
						}
					}

					// close tag
					html.Append(">");
					html.Append(NewLine);

					// write child nodes
					// ignore whitespaces for text tags.
					if (element.HasChildNodes)
					{
						// A lone text child is written on one line at the parent's own
						// indentation, not one level deeper. The newline is added even when that
						// text is dropped, leaving an empty line.
						if (element.ChildNodes.Length == 1 && element.ChildNodes.All(n => n.NodeType == NodeType.Text))
						{
							var child = element.ChildNodes[0];
							if (child.NodeType == NodeType.Text && child.NodeValue.IsNotNullOrEmpty())
							{
								var s = child.NodeValue.ConvertWhiteSpaceToSpaces();
								if (s.IsNotNullOrEmpty())
								{
									for (int i = 0; i < indentationLevel; i++)
									{
										html.Append(Indentation);
									}
									html.Append(s);
								}
							}

							html.Append(NewLine);
						}
						else
						{
							foreach (var item in element.ChildNodes)
							{
								// Only IElement children are recursed into; any other child node
								// is left out of the output.
								if (item is IElement el)
								{
									WriteNode(html, el, indentationLevel + 1);
								}
							}
						}
					}

					// indent at end of tag
					for (int i = 0; i < indentationLevel; i++)
					{
						html.Append(Indentation);
					}

					// write end of tag
					html.Append($"</{element.NodeName.ToLower()}>{NewLine}");
				}
			}
			// just catch all of the exceptions thrown around here
			catch (System.Exception)
			{
			}
		}
	}
}
