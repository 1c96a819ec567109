/*
 * Deep-copies StructuredDataObject trees, with a CloneBudget counter limiting how many objects the
 * calls sharing it may create. Each public call starts a fresh map of clones keyed by reference
 * identity, so an object reached twice, even through a cycle, is copied once and that copy reused.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.WebsiteAuditor.Contracts;

namespace Dalrotix.Analysers.StructuredData
{
    /// <summary>
    /// At most max consumes succeed, none when max is zero or negative.
    /// </summary>
    public sealed class CloneBudget {
        private int _remaining;
        public CloneBudget(int max) { _remaining = max; }
        public bool TryConsume() {
            if (_remaining <= 0) return false;
            _remaining--;
            return true;
        }
    }

    public static class StructuredDataObjectMapper
    {
        public static StructuredDataObject Clone(StructuredDataObject @object) {
            // Unbounded in practice, since the budget starts at int.MaxValue.
            return Clone(@object, new CloneBudget(int.MaxValue));
        }

        public static StructuredDataObject Clone(StructuredDataObject @object, CloneBudget budget) {
            return Clone(@object, budget, null);
        }

        private static StructuredDataObject Clone(StructuredDataObject @object, CloneBudget budget,
            Dictionary<StructuredDataObject, StructuredDataObject> cloned) {
            if (@object == null) {
                return null;
            }

            // shared child — hand back the one clone rather than expanding it again.
            if (cloned != null && cloned.TryGetValue(@object, out var existing)) {
                return existing;
            }

            // Over budget the clone is null, so the parent property's Object stays null and the
            // subtree is cut there; reused clones above cost nothing.
            if (!budget.TryConsume()) {
                return null;
            }

            var cloneObject = new StructuredDataObject {
                AutoEntityId = @object.AutoEntityId,
                ChildrenGoogleValidationErrors = @object.ChildrenGoogleValidationErrors,
                ChildrenGoogleValidationWarnings = @object.ChildrenGoogleValidationWarnings,
                ChildrenSchemaValidationErrors = @object.ChildrenSchemaValidationErrors,
                EntityId = @object.EntityId,
                Error = @object.Error,
                Format = @object.Format,
                GoogleFeatures = @object.GoogleFeatures,
                GoogleSearchFeature = @object.GoogleSearchFeature,
                GoogleValidationErrors = @object.GoogleValidationErrors,
                GoogleValidationWarnings = @object.GoogleValidationWarnings,
                IsGoogleFeature = @object.IsGoogleFeature,
                IsGraph = @object.IsGraph,
                IsMerged = @object.IsMerged,
                IsRef = @object.IsRef,
                Key = @object.Key,
                ParentKey = @object.ParentKey,
                PropertyCount = @object.PropertyCount,
                SchemaEntities = @object.SchemaEntities,
                SchemaType = @object.SchemaType,
                SchemaValidationErrors = @object.SchemaValidationErrors,
                UrlHash = @object.UrlHash
            };

            cloneObject.CopyTypeCollectionsFrom(@object);

            // Only objects with properties enter the lazily created map, so a shared object
            // without properties is copied, and paid for, at each occurrence.
            if (@object.Properties != null && @object.Properties.Count > 0)
            {
                // register BEFORE expanding the children, so a reference
                // back to this object resolves to it rather than recursing
                (cloned ??= new Dictionary<StructuredDataObject, StructuredDataObject>(ReferenceEqualityComparer.Instance))[@object] = cloneObject;

                cloneObject.Properties = new List<StructuredDataProperty>(@object.Properties.Count);

                foreach (var property in @object.Properties) {
                    // Checked before the recursive Clone below, which would register a child with
                    // properties and make it look already cloned.
                    var alreadyCloned = property.Object != null && cloned.ContainsKey(property.Object);
                    var cloneProperty = new StructuredDataProperty(cloneObject) {
                        Error = property.Error,
                        Format = property.Format,
                        GoogleSearchFeature = property.GoogleSearchFeature,
                        Name = property.Name,
                        Object = Clone(property.Object, budget, cloned),
                        SchemaType = property.SchemaType,
                        UrlHash = property.UrlHash,
                        Value = property.Value
                    };

                    // A reused clone keeps the ParentKey set by its first parent.
                    if (cloneProperty.Object != null && !alreadyCloned) {
                        cloneProperty.Object.ParentKey = cloneObject.Key;
                    }

                    cloneObject.Properties.Add(cloneProperty);
                }
            }

            return cloneObject;
        }
    }
}
