namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent;

/// <summary>
/// Represents URL minhash details.
/// </summary>
public sealed record UrlMinhash
{
  /// <summary>
  /// Gets or sets the ID.
  /// </summary>
  public long Id { get;set; }

  /// <summary>
  /// Gets or sets the minhash.
  /// </summary>
  public string Minhash { get;set; }

  /// <summary>
  /// Gets or sets the minhash list.
  /// </summary>
  public uint[] MinhashList { get;set; }

  /// <summary>
  /// Gets or sets the paragraph count.
  /// </summary>
  public int ParagraphCount { get;set; }

  /// <summary>
  /// Gets or sets the word count.
  /// </summary>
  public int WordCount { get;set; }

  /// <summary>
  /// Gets or sets the header count.
  /// </summary>
  public int HeaderCount { get;set; }

  /// <summary>
  /// Gets or sets the sentence count.
  /// </summary>
  public int SentenceCount { get;set; }
}
