/*
 * Holds four string constants naming layers; Archived is the text "attic".
 */
namespace Dalrotix.StructuredData.Schema {
    public static class LayerName {
        public const string Archived = "attic";
        public const string Core = "core";
        public const string Meta = "meta";
        public const string Pending = "pending";
    }
}
