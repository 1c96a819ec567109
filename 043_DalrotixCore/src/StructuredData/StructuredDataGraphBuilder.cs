/*
 * Builds one linked graph from a page's structured-data items, where a node that holds only an
 * "@id" stands for a fuller node with the same id. Build runs four passes in a fixed order.
 * MergeEntities folds together entities that share an EntityId and drops the duplicates.
 * BuildUpEntityIds indexes every full node that has an "@id". CombineEntities replaces each
 * id-only reference with a copy of the indexed node's properties. GetRootEntities then returns the
 * entities that were not consumed as a reference target. The three dictionaries carry state
 * between these passes and are reset when each build ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.StructuredData;

namespace Dalrotix.Core.StructuredData
{
    /// <summary>
    /// Builds one graph from a page's items. The finally block in Build empties every lookup
    /// table, so the same instance can build again.
    /// </summary>
    internal class StructuredDataGraphBuilder
    {
        private Dictionary<string, StructuredDataObject> _entitiesById = new Dictionary<string, StructuredDataObject>();
        /// <summary>
        /// Nodes already copied into a reference, keyed by id. Later references to the same id copy
        /// from here, and GetRootEntities leaves these nodes out of the results.
        /// </summary>
        private Dictionary<string, StructuredDataObject> _removedById = new Dictionary<string, StructuredDataObject>();
        /// <summary>
        /// Groups entities by EntityId during MergeEntities; a list with more than one member is
        /// merged into its largest entity.
        /// </summary>
        private Dictionary<string, List<StructuredDataObject>> _entitiesToMerge = new Dictionary<string, List<StructuredDataObject>>();

        private static string[] IdMappers = new string[] { "acquireLicensePage", "actionableFeedbackPolicy", "additionalType", "afterMedia", "codeRepository", "colleague", "contentUrl", "correctionsPolicy", "discussionUrl", "diseasePreventionInfo", "diseaseSpreadStatistics", "diversityPolicy", "diversityStaffingReport", "documentation", "downloadUrl", "duringMedia", "embedUrl", "ethicsPolicy", "gameLocation", "gettingTestedInfo", "hasMap", "healthPlanMarketingUrl", "image", "inCodeSet", "inDefinedTermSet", "installUrl", "isBasedOn", "isBasedOnUrl", "isPartOf", "labelDetails", "license", "logo", "mainEntityOfPage", "map", "maps", "masthead", "merchantReturnLink", "missionCoveragePrioritiesPolicy", "newsUpdatesAndGuidelines", "noBylinesPolicy", "paymentUrl", "prescribingInfo", "productReturnLink", "publicTransportClosuresInfo", "publishingPrinciples", "quarantineGuidelines", "relatedLink", "replyToUrl", "sameAs", "schoolClosuresInfo", "screenshot", "sdLicense", "season", "serviceUrl", "shippingSettingsLink", "significantLink", "significantLinks", "speakable", "targetUrl", "thumbnailUrl", "tourBookingPage", "trackingUrl", "travelBans", "unnamedSourcesPolicy", "url", "usageInfo", "verificationFactCheckingPolicy", "webFeed" };

        /// <summary>
        /// Walks the tree under an entity. When the entity is an id-only reference, it fills the
        /// entity in place with cloned properties of the target node and does not recurse further;
        /// otherwise it visits each child object.
        /// </summary>
        private void CombineEntities(StructuredDataObject entity, StructuredDataObject parentEntity)
        {
            // Merged entities were already absorbed into another entity, so they are not expanded.
            if (entity.IsMerged)
            {
                return;
            }

            // Only Recommended/Required error placeholders are excluded from this count, so
            // exactly one remaining property marks a candidate reference node.
            if (entity.Properties.Where(p => p.Error != ErrorType.RecommendedProperty && p.Error != ErrorType.RequiredProperty).ToList().Count == 1)
            {
                // Children of a parent whose EntityId was generated automatically are left
                // unexpanded.
                if (parentEntity == null || !parentEntity.AutoEntityId)
                {
                    // Only the first property is checked, so a single real property listed after
                    // placeholder properties is not treated as the id.
                    StructuredDataProperty property = entity.Properties[0];
                    StructuredDataProperty idProperty = null;

                    if (property.Name == "@id")
                    {
                        idProperty = property;
                    }

                    if (idProperty != null)
                    {
                        var id = idProperty.Value.ToString();

                        // A reference to the node's own parent is skipped, because copying it
                        // would embed the parent inside itself.
                        if (parentEntity == null || id != parentEntity.EntityId)
                        {
                            StructuredDataObject relatedEntity;
                            // Example: an Organization {"@id":"#org", name, logo} is indexed. The
                            // Article's publisher object {"@id":"#org"} is found here, "#org"
                            // moves to _removedById, and the publisher receives copies of name and
                            // logo.
                            if (_entitiesById.TryGetValue(id, out relatedEntity))
                            {
                                // An id might already be recorded, so the check prevents a
                                // duplicate-key exception from Dictionary.Add.
                                if (!_removedById.ContainsKey(id))
                                {
                                    _removedById.Add(id, relatedEntity);
                                }

                                // Removing the entry sends later references to the same id to the
                                // _removedById branch below.
                                _entitiesById.Remove(id);
                                entity.IsGoogleFeature = relatedEntity.IsGoogleFeature;
                                entity.GoogleSearchFeature = relatedEntity.GoogleSearchFeature;
                                
                                entity.IsGraph = true;
                                entity.SchemaType = relatedEntity.SchemaType;
                                // The id-only property list is replaced outright; the "@id"
                                // property survives only as one of the target's copied properties.
                                entity.Properties = new List<StructuredDataProperty>();
                                entity.TypeSubTypes = relatedEntity.TypeSubTypes;
                                foreach (StructuredDataProperty prop in relatedEntity.Properties)
                                {
                                    // Each nested object is cloned, so every reference owns its
                                    // own subtree instead of sharing the target's instances.
                                    StructuredDataProperty propToAdd = new StructuredDataProperty(entity)
                                    {
                                        Error = prop.Error,
                                        Format = prop.Format,
                                        GoogleSearchFeature = prop.GoogleSearchFeature,
                                        Name = prop.Name,
                                        Object = StructuredDataObject.Clone(prop.Object),
                                        SchemaType = prop.SchemaType,
                                        UrlHash = prop.UrlHash,
                                        Value = prop.Value
                                    };

                                    // A cloned child must point at its new owner, so its ParentKey
                                    // is rewritten to this entity's Key.
                                    if (propToAdd.Object != null)
                                    {
                                        propToAdd.Object.ParentKey = entity.Key;
                                    }

                                    entity.Properties.Add(propToAdd);                                     
                                }

                            }
                            else
                            {
                                StructuredDataObject removedEntity;
                                // A second or later reference to an id that has already been
                                // consumed gets the same expansion from the stored node.
                                if (_removedById.TryGetValue(id, out removedEntity))
                                {
                                    entity.IsGraph = true;
                                    entity.SchemaType = removedEntity.SchemaType;
                                    entity.Properties = new List<StructuredDataProperty>();
                                    entity.IsGoogleFeature = removedEntity.IsGoogleFeature;
                                    entity.GoogleSearchFeature = removedEntity.GoogleSearchFeature;
                                    foreach (StructuredDataProperty prop in removedEntity.Properties)
                                    {
                                        StructuredDataProperty propToAdd = new StructuredDataProperty(entity)
                                        {
                                            Error = prop.Error,
                                            Format = prop.Format,
                                            GoogleSearchFeature = prop.GoogleSearchFeature,
                                            Key = prop.Key,
                                            Name = prop.Name,
                                            Object = StructuredDataObject.Clone(prop.Object),
                                            ObjectKey = entity.Key,
                                            SchemaType = prop.SchemaType,
                                            UrlHash = prop.UrlHash,
                                            Value = prop.Value
                                        };

                                        // The same reparenting as above, applied to clones taken
                                        // from the removed node.
                                        if (propToAdd.Object != null)
                                        {
                                            propToAdd.Object.ParentKey = entity.Key;
                                        }

                                        entity.Properties.Add(propToAdd);
                                    }
                                }
                            }
                        }

                        // An id-only node returns here whether or not a target was found; nothing
                        // under it is visited.
                        return;
                    }
                }
            }

            // Reached by nodes with more than one counted property, and by id-only nodes that were
            // not expanded.
            foreach (StructuredDataProperty p in entity.Properties)
            {
                if (p.Object != null)
                {
                    CombineEntities(p.Object, entity);
                }
            }
        }

        /// <summary>
        /// Returns the root entities of the graph. The input list is changed in place: merged
        /// duplicates are removed, and references are filled in.
        /// </summary>
        public List<StructuredDataObject> Build(IList<StructuredDataObject> entities)
        {
            var results = new List<StructuredDataObject>();

            // Any exception stops the passes and leaves results with whatever roots were added
            // before the failure; the exception does not reach the caller.
            try
            {
                // Merging runs first so that duplicates are flagged or removed before ids are
                // indexed.
                MergeEntities(entities);

                // Every node must be indexed before any expansion, so that a reference appearing
                // earlier in the list than its target still resolves.
                foreach (StructuredDataObject entity in entities)
                {
                    BuildUpEntityIds(entity);
                }

                foreach (StructuredDataObject entity in entities)
                {
                    CombineEntities(entity, null);
                }

                // This pass must follow CombineEntities, because it reads the _removedById entries
                // that the expansion creates.
                foreach (StructuredDataObject entity in entities)
                {
                    GetRootEntities(results, entity);
                }
            }
            catch (Exception)
            { 
            
            }
            finally
            {
                // The tables are cleared even after a failure, so the next Build starts empty.
                _entitiesById.Clear();
                _entitiesById = new Dictionary<string, StructuredDataObject>();
                _removedById.Clear();
                _removedById = new Dictionary<string, StructuredDataObject>();
                _entitiesToMerge.Clear();
                _entitiesToMerge = new Dictionary<string, List<StructuredDataObject>>();
            }

            return results;
        }

        private void RemoveMerged(IList<StructuredDataObject> entities)
        {
        }

        /// <summary>
        /// A merged isMatch if result if of same schema type and has same unique identifier.
        /// This is done recursively down the graph depth.
        /// </summary>
        private void MergeEntities(IList<StructuredDataObject> entities)
        {
            foreach (StructuredDataObject entity in entities)
            {
                AddEntitiesToMerges(entity);
            }

            // Only groups with more than one member need merging.
            foreach (List<StructuredDataObject> mergeEntities in _entitiesToMerge.Values)
            {
                if (mergeEntities.Count != 1)
                {
                    // Sorting by property count makes the most complete entity the target.
                    // Example: three entities sharing an id with 5, 3 and 2 properties; the
                    // 5-property entity merges the other two.
                    var sorted = mergeEntities.OrderByDescending(e => e.Properties.Count).ToList();

                    StructuredDataObject entityA = sorted[0];
                    for (int i = 1; i < sorted.Count; i++)
                    {
                        StructuredDataObject entityB = sorted[i];
                        entityA.Merge(entityB);
                    }
                }
            }

            // Top-level entities flagged IsMerged are removed from the caller's list; each
            // remaining entity is pruned recursively.
            for (var i = 0; i < entities.Count; i++)
            {
                StructuredDataObject entity = entities[i];
                if (entity.IsMerged)
                {
                    entities.RemoveAt(i);
                    // Stepping the index back after RemoveAt keeps the element that shifted into
                    // slot i from being skipped.
                    i--;
                }
                else
                {
                    DeleteMergedEntity(entity);
                }
            }
        }

        /// <summary>
        /// Removes, at every depth, each property whose object has been merged into another entity,
        /// and descends into the rest.
        /// </summary>
        private void DeleteMergedEntity(StructuredDataObject entity)
        {
            for (int i = 0; i < entity.Properties.Count; i++)
            {
                StructuredDataProperty property = entity.Properties[i];
                if (property.Object != null)
                {
                    if (property.Object.IsMerged)
                    {
                        entity.Properties.RemoveAt(i);
                        // Stepping the index back keeps the next property from being skipped after
                        // a removal.
                        i--;
                    }
                    else
                    {
                        DeleteMergedEntity(property.Object);
                    }
                }
            }
        }

        /// <summary>
        /// Computes each entity's identifier and files it under its EntityId for MergeEntities,
        /// descending through child objects.
        /// </summary>
        private void AddEntitiesToMerges(StructuredDataObject entity)
        {
            // This must run before EntityId is read as the grouping key below.
            entity.BuildUniqueIdentifier();

            //We wont be merging anything tha does not have a property related to a Property Context for that item
            if (
                entity.Properties.Where(
                    p => p.Error != ErrorType.RecommendedProperty && p.Error != ErrorType.RequiredProperty).ToList()
                    .Count == 1)
            {
                // An entity with exactly one counted property, usually an id-only reference, is
                // neither grouped nor descended into.
                return;
            }

            if (_entitiesToMerge.ContainsKey(entity.EntityId))
            {
                _entitiesToMerge[entity.EntityId].Add(entity);
            }
            else
            {
                _entitiesToMerge.Add(entity.EntityId, new List<StructuredDataObject>() { entity });
            }

            // Nested objects are grouped as well, so duplicates can be merged at any depth.
            foreach (StructuredDataProperty p in entity.Properties)
            {
                if (p.Object != null)
                {
                    AddEntitiesToMerges(p.Object);
                }
            }
        }

        private void GetRootEntities(List<StructuredDataObject> results, StructuredDataObject entity)
        {
            StructuredDataProperty idProperty = entity.Properties.FirstOrDefault(p => p.Name == "@id");
            if (idProperty == null || idProperty.Value == null)
            {
                results.Add(entity);
            }
            else
            {
                StructuredDataObject parent;
                // A top-level node whose id is in _removedById already appears inside the entity
                // that referenced it, so it is not returned as a root.
                if (idProperty != null && idProperty.Value != null && !_removedById.TryGetValue(idProperty.Value.ToString(), out parent))
                {
                    results.Add(entity);
                }
            }
        }

        public void BuildUpEntityIds(StructuredDataObject entity)
        {
            // Merged entities are skipped together with their whole subtree.
            if (entity.IsMerged)
            {
                return;
            }

            StructuredDataProperty idProperty = entity.Properties.FirstOrDefault(p => p.Name == "@id");
            if (idProperty != null && idProperty.Value != null)
            {
                if (entity.Properties.Where(p => p.Error != ErrorType.RecommendedProperty && p.Error != ErrorType.RequiredProperty).ToList().Count > 1)
                {
                    // If an id is found again, the first registration is kept.
                    if (!_entitiesById.ContainsKey(idProperty.Value.ToString()))
                    {
                        _entitiesById.Add(idProperty.Value.ToString(), entity);
                    }
                }
            }

            foreach (StructuredDataProperty p in entity.Properties)
            {
                if (p.Object != null)
                {
                    BuildUpEntityIds(p.Object);
                }
            }

        }
    }
}
