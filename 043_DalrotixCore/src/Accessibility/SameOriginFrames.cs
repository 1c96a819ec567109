using Dalrotix.Core.Accessibility.Cdp;

namespace Dalrotix.Core.Accessibility;

/// <summary>
/// Which documents of a snapshot the scan reads: the main document, and every frame document
/// that shares its origin through a chain of owners, none of them an opaque sandbox.
/// </summary>
internal static class SameOriginFrames {
  /// <summary>The origin of a document that inherits it from its creator: an empty URL, `about:blank` or `about:srcdoc`.</summary>
  private const string Inherited = "";

  /// <summary>For every document, whether it is read: the first document always, every other one when its owner is read, its frame element is not an opaque sandbox, and its origin is inherited or the main document's.</summary>
  public static bool[] Checked(DomSnapshotPayload payload) {
    // Documents are indexed as the payload lists them; index 0 is taken to be the main document.
    var documents = payload.Documents;
    var result = new bool[documents.Length];
    if (documents.Length == 0) {
      return result;
    }
    // Maps each frame document to the document and element that host it; with duplicate entries
    // the first owner seen wins.
    var owners = new Dictionary<int, (int Document, int Element)>();
    for (var d = 0; d < documents.Length; d++) {
      foreach (var (element, child) in documents[d].ContentDocumentIndex) {
        owners.TryAdd(child, (d, element));
      }
    }
    result[0] = true;
    // When the main document has no usable origin, only the main document is read and every frame
    // is left unread.
    var main = Origin(String(payload, documents[0].DocumentUrl));
    if (main is null) {
      return result;
    }
    var state = new State[documents.Length];
    // Memoised so each document is resolved once, whatever order frames appear in, and its owner
    // is resolved before it.
    bool Resolve(int d) {
      if (state[d] != State.Unknown) {
        return state[d] == State.Checked;
      }
      // Marked before the owner chain is followed, so a cycle of owners ends as skipped.
      state[d] = State.Skipped;
      // A document with no known owner, or an owner index out of range, is skipped rather than
      // trusted.
      if (!owners.TryGetValue(d, out var owner)
        || owner.Document >= documents.Length
        || !Resolve(owner.Document)
        || IsOpaqueSandbox(payload, owner.Document, owner.Element)) {
        return false;
      }
      var url = Origin(String(payload, documents[d].DocumentUrl));
      // An inherited origin passes only because every owner up the chain was already read and none
      // is an opaque sandbox.
      if (url == Inherited || string.Equals(url, main, StringComparison.Ordinal)) {
        state[d] = State.Checked;
      }
      return state[d] == State.Checked;
    }
    state[0] = State.Checked;
    for (var d = 1; d < documents.Length; d++) {
      result[d] = Resolve(d);
    }
    return result;
  }

  /// <summary>`scheme://host:port` for http and https URLs, the inner URL's origin for `blob:` URLs, <see cref="Inherited"/> for documents that inherit theirs, and null otherwise.</summary>
  internal static string? Origin(string url) {
    // The prefix test also accepts `about:blank#x` and `about:blank?x`, which still inherit their
    // origin.
    if (url.Length == 0 || url.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase) || url.StartsWith("about:srcdoc", StringComparison.OrdinalIgnoreCase)) {
      return Inherited;
    }
    if (url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) {
      var token = url["blob:".Length..];
      return Origin(token) is { Length: > 0 } inner ? inner : null;
    }
    if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps || u.Host.Length == 0) {
      return null;
    }
    return $"{u.Scheme}://{u.Host.ToLowerInvariant()}:{u.Port}";
  }

  /// <summary>Whether the frame element is an iframe whose `sandbox` attribute lacks `allow-same-origin`, which gives its document an opaque origin.</summary>
  /// <remarks>The attribute's tokens are split on any ASCII whitespace: space, tab, line feed, form feed and carriage return.</remarks>
  private static bool IsOpaqueSandbox(DomSnapshotPayload payload, int document, int element) {
    var layout = payload.Documents[document];
    // Only iframes are checked here; any other frame element is never treated as sandboxed.
    if (element < 0 || element >= layout.NodeName.Length || !string.Equals(String(payload, layout.NodeName[element]), "IFRAME", StringComparison.OrdinalIgnoreCase)) {
      return false;
    }
    var row = layout.Attributes[element];
    for (var i = 0; i + 1 < row.Length; i += 2) {
      if (string.Equals(String(payload, row[i]), "sandbox", StringComparison.OrdinalIgnoreCase)) {
        // The attribute is present, so an empty value means a fully sandboxed frame and an opaque
        // origin.
        return !String(payload, row[i + 1]).Split(SandboxTokenSeparators, StringSplitOptions.RemoveEmptyEntries).Contains("allow-same-origin", StringComparer.OrdinalIgnoreCase);
      }
    }
    return false;
  }

  private static readonly char[] SandboxTokenSeparators = new[] { ' ', '\t', '\n', '\f', '\r' };

  /// <summary>
  /// Out-of-range string indexes read as empty, which elsewhere counts as an inherited origin or a
  /// non-matching name.
  /// </summary>
  private static string String(DomSnapshotPayload payload, int index)
    => index >= 0 && index < payload.Strings.Length ? payload.Strings[index] : string.Empty;

  private enum State : byte { Unknown, Checked, Skipped }
}
