/*
 * Turns a list of parsed structured-data entities into a linked graph in one Build call, run as
 * four passes over shared dictionaries. Entities sharing an EntityId are folded into the member
 * with most properties, and the absorbed ones are removed from the list and from nested
 * properties. Entities holding an @id plus other data are then indexed by that id. Nested stubs
 * whose only valid property is @id get their content replaced by a copy of the indexed entity.
 * Top-level entities whose id was consumed this way are left out of the result, and the
 * dictionaries are reset afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.WebsiteAuditor.Contracts;

namespace Dalrotix.Analysers.StructuredData
{
    public sealed class StructuredDataGraphBuilder
    {

        private Dictionary<string, StructuredDataObject> _entitiesById = new(StringComparer.Ordinal);
        /// <summary>
        /// Ids already inlined into some stub; later stubs with the same id copy from here, and
        /// GetRootEntities drops top-level entities listed here.
        /// </summary>
        private Dictionary<string, StructuredDataObject> _removedById = new(StringComparer.Ordinal);
        /// <summary>
        /// All three dictionaries are per-instance state shared across the passes of Build, so one
        /// instance can run only one Build at a time.
        /// </summary>
        private Dictionary<string, List<StructuredDataObject>> _entitiesToMerge = new(StringComparer.Ordinal);

        /// <summary>
        /// Caps objects cloned across all stub expansions in one Build, so deep or repeated
        /// references cannot grow the copy without bound.
        /// </summary>
        private const int MaxClonedObjects = 50_000;

        private void CombineEntities(StructuredDataObject entity, StructuredDataObject parentEntity, HashSet<StructuredDataObject> visited, CloneBudget cloneBudget)
        {
            if (entity.IsMerged)
            {
                return;
            }

            if (!visited.Add(entity))
            {
                return;
            }

            if (CountValidProperties(entity.Properties) == 1)
            {
                if (parentEntity == null || !parentEntity.AutoEntityId)
                {
                    var primaryProperty = entity.Properties[0];
                    StructuredDataProperty data = null;

                    if (primaryProperty.Name.Equals("@id", StringComparison.OrdinalIgnoreCase))
                    {
                        data = primaryProperty;
                    }

                    if (data?.Value != null)
                    {
                        var entityRef = data.Value.ToString();
                        if (!string.IsNullOrEmpty(entityRef))
                        {
                            // Skipping a ref equal to the parent's id stops an entity from being
                            // inlined into itself.
                            if (parentEntity == null || entityRef != parentEntity.EntityId)
                            {
                                // The first stub to resolve an id moves it out of the index; e.g.
                                // two stubs pointing at "#org" both get a copy, the first here and
                                // the second in the branch below.
                                if (_entitiesById.TryGetValue(entityRef, out var referencedEntity))
                                {
                                    if (!_removedById.ContainsKey(entityRef))
                                    {
                                        _removedById.Add(entityRef, referencedEntity);
                                    }

                                    _entitiesById.Remove(entityRef);

                                    entity.IsGoogleFeature = referencedEntity.IsGoogleFeature;
                                    entity.GoogleSearchFeature = referencedEntity.GoogleSearchFeature;
                                    entity.IsGraph = true;
                                    entity.SchemaType = referencedEntity.SchemaType;
                                    // The stub's own properties, its @id included, are discarded;
                                    // each copied property is re-parented to the stub.
                                    entity.Properties = new List<StructuredDataProperty>(referencedEntity.Properties.Count);
                                    entity.TypeSubTypes = referencedEntity.TypeSubTypesOrNull;

                                    foreach (var property in referencedEntity.Properties)
                                    {
                                        // Nested objects are deep-copied so the stub shares no
                                        // subtree with the referenced entity; once the budget runs
                                        // out Clone returns null and Object stays unset.
                                        var newProperty = new StructuredDataProperty(entity)
                                        {
                                            Error = property.Error,
                                            Format = property.Format,
                                            GoogleSearchFeature = property.GoogleSearchFeature,
                                            Name = property.Name,
                                            Object = StructuredDataObjectMapper.Clone(property.Object, cloneBudget),
                                            SchemaType = property.SchemaType,
                                            UrlHash = property.UrlHash,
                                            Value = property.Value
                                        };

                                        if (newProperty.Object != null)
                                        {
                                            newProperty.Object.ParentKey = entity.Key;
                                        }

                                        entity.Properties.Add(newProperty);
                                    }
                                }
                                else if (_removedById.TryGetValue(entityRef, out var removedEntity))
                                {
                                    entity.IsGraph = true;
                                    entity.SchemaType = removedEntity.SchemaType;
                                    entity.Properties = new List<StructuredDataProperty>(removedEntity.Properties.Count);
                                    entity.IsGoogleFeature = removedEntity.IsGoogleFeature;
                                    entity.GoogleSearchFeature = removedEntity.GoogleSearchFeature;

                                    foreach (var property in removedEntity.Properties)
                                    {
                                        var newProperty = new StructuredDataProperty(entity)
                                        {
                                            Error = property.Error,
                                            Format = property.Format,
                                            GoogleSearchFeature = property.GoogleSearchFeature,
                                            Key = property.Key,
                                            Name = property.Name,
                                            Object = StructuredDataObjectMapper.Clone(property.Object, cloneBudget),
                                            ObjectKey = entity.Key,
                                            SchemaType = property.SchemaType,
                                            UrlHash = property.UrlHash,
                                            Value = property.Value
                                        };

                                        if (newProperty.Object != null)
                                        {
                                            newProperty.Object.ParentKey = entity.Key;
                                        }

                                        entity.Properties.Add(newProperty);
                                    }
                                }
                            }
                        }

                        return;
                    }
                }
            }

            // Non-stubs, including one-property entities whose property is not @id, are searched
            // for nested stubs.
            foreach (var p in entity.Properties)
            {
                if (p.Object != null)
                {
                    CombineEntities(p.Object, entity, visited, cloneBudget);
                }
            }
        }

        /// <summary>
        /// Each pass needs the previous one's output, e.g. stubs resolve only against ids indexed
        /// after merging. The caller's list is modified in place, since merged entities are removed
        /// from it.
        /// </summary>
        public List<StructuredDataObject> Build(IList<StructuredDataObject> entities)
        {
            var results = new List<StructuredDataObject>();
            var visited = new HashSet<StructuredDataObject>();

            try
            {
                MergeEntities(entities, visited);

                // Each pass needs its own cycle guard; entities left in the set would be skipped.
                visited.Clear();

                foreach (var entity in entities)
                {
                    BuildUpEntityIds(entity, visited);
                }

                visited.Clear();

                // One budget serves every expansion in this Build, so MaxClonedObjects bounds the
                // total, not the count per stub.
                var cloneBudget = new CloneBudget(MaxClonedObjects);

                foreach (var entity in entities)
                {
                    CombineEntities(entity, null, visited, cloneBudget);
                }

                foreach (var e in entities)
                {
                    GetRootEntities(results, e);
                }
            }
            catch (Exception exc)
            {
                // An exception ends the passes early; the returned list holds only roots gathered
                // before it, empty unless the failure came in the last loop.
                Debug.WriteLine(exc.Message);
            }
            finally
            {
                // Reset runs even after a failure, so ids from one Build never resolve stubs in
                // the next.
                _entitiesById.Clear();
                _entitiesById = new(StringComparer.Ordinal);

                _removedById.Clear();
                _removedById = new(StringComparer.Ordinal);

                _entitiesToMerge.Clear();
                _entitiesToMerge = new(StringComparer.Ordinal);
            }

            return results;
        }

        private void MergeEntities(IList<StructuredDataObject> entities, HashSet<StructuredDataObject> visited)
        {
            foreach (var entity in entities)
            {
                AddEntitiesToMerges(entity, visited);
            }

            foreach (var entities_to_merge in _entitiesToMerge.Values)
            {
                if (entities_to_merge.Count != 1)
                {
                    // Largest first; e.g. counts 2, 5 and 3 sort to 5, 3, 2 and the five-property
                    // entity absorbs the others. List.Sort is not stable, so among equal counts
                    // the primary is not fixed.
                    entities_to_merge.Sort((a, b) => b.Properties.Count.CompareTo(a.Properties.Count));

                    var primary_entity = entities_to_merge[0];

                    for (int i = 1; i < entities_to_merge.Count; i++)
                    {
                        var newEntity = entities_to_merge[i];
                        primary_entity.Merge(newEntity);
                    }
                }
            }

            visited.Clear();

            // Stepping i back after RemoveAt keeps the next entity from being skipped; a
            // fixed-size list throws here and Build returns an empty result.
            for (var i = 0; i < entities.Count; i++)
            {
                var entity = entities[i];
                if (entity.IsMerged)
                {
                    entities.RemoveAt(i);
                    i--;
                }
                else
                {
                    DeleteMergedEntity(entity, visited);
                }
            }
        }

        /// <summary>
        /// Removes properties whose object was merged away, using the same index step-back, and
        /// descends into the rest once each.
        /// </summary>
        private static void DeleteMergedEntity(StructuredDataObject entity, HashSet<StructuredDataObject> visited)
        {
            if (!visited.Add(entity))
            {
                return;
            }

            for (var i = 0; i < entity.Properties.Count; i++)
            {
                var p = entity.Properties[i];
                if (p.Object != null)
                {
                    if (p.Object.IsMerged)
                    {
                        entity.Properties.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        DeleteMergedEntity(p.Object, visited);
                    }
                }
            }
        }

        /// <summary>
        /// Single-valid-property entities still get their unique identifier but count as
        /// references, so they are neither grouped nor descended into.
        /// </summary>
        private void AddEntitiesToMerges(StructuredDataObject entity, HashSet<StructuredDataObject> visited)
        {
            if (!visited.Add(entity))
            {
                return;
            }

            entity.BuildUniqueIdentifier();

            if (CountValidProperties(entity.Properties) == 1)
            {
                return;
            }

            // Gets a writable slot, adding a null one if absent, so the list is made on first use
            // with one lookup; the dictionary must not change before the write through the ref.
            ref var listIfExists = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(_entitiesToMerge, entity.EntityId, out var exists);
            (listIfExists ??= new List<StructuredDataObject>()).Add(entity);

            foreach (var p in entity.Properties)
            {
                if (p.Object != null)
                {
                    AddEntitiesToMerges(p.Object, visited);
                }
            }
        }

        private void GetRootEntities(List<StructuredDataObject> results, StructuredDataObject entity)
        {
            var idProperty = FindIdProperty(entity.Properties);
            if (idProperty?.Value == null)
            {
                results.Add(entity);
                return;
            }

            var entityId = idProperty.Value.ToString() ?? string.Empty;
            if (!_removedById.TryGetValue(entityId, out _))
            {
                results.Add(entity);
            }
        }

        public void BuildUpEntityIds(StructuredDataObject entity)
        {
            BuildUpEntityIds(entity, new HashSet<StructuredDataObject>());
        }

        private void BuildUpEntityIds(StructuredDataObject entity, HashSet<StructuredDataObject> visited)
        {
            if (entity.IsMerged)
            {
                return;
            }

            if (!visited.Add(entity))
            {
                return;
            }

            var idProperty = FindIdProperty(entity.Properties);
            if (idProperty?.Value != null && CountValidProperties(entity.Properties) > 1)
            {
                var entityId = idProperty.Value.ToString() ?? string.Empty;
                if (!_entitiesById.ContainsKey(entityId))
                {
                    _entitiesById.Add(entityId, entity);
                }
            }

            foreach (var p in entity.Properties)
            {
                if (p.Object != null)
                {
                    BuildUpEntityIds(p.Object, visited);
                }
            }
        }

        private static int CountValidProperties(List<StructuredDataProperty> properties)
        {
            var totalFound = 0;

            foreach (var property in properties)
            {
                if (property.Error.HasValue && (property.Error == ErrorType.RecommendedProperty || property.Error == ErrorType.RequiredProperty))
                {
                    continue;
                }

                totalFound++;
            }

            return totalFound;
        }

        private static StructuredDataProperty FindIdProperty(List<StructuredDataProperty> properties)
        {
            foreach (var property in properties)
            {
                if (property.Name.Equals("@id", StringComparison.OrdinalIgnoreCase))
                {
                    return property;
                }
            }

            return null;
        }
    }
}
