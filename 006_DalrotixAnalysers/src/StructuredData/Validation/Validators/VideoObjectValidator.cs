/*
 * Validates VideoObject entities against TypeRules, which begin with LearningResourceRules and add
 * video-specific recommendations. ValidateObject adjusts the rule set per object: an object
 * holding only @id has its rules cleared, and one typed LearningResource has them replaced by
 * LearningResourceRules. It then adds nested rules to hasPart, potentialAction, publication,
 * creator and interactionStatistic children that match the expected type. Last, it flags clips
 * that share a start offset. The nested rules for clips, seek actions and broadcast events come
 * from the TypeRules of those types' own validators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators
{
    /// <summary>
    /// https://schema.org/VideoObject
    /// </summary>
    public sealed class VideoObjectValidator : GoogleStructuredDataValidator
    {
        public VideoObjectValidator()
            : base(TypeRules, "VideoObject", "Video")
        {
        }

        internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // An object whose only property is @id, matched case-insensitively, gets ClearRules
            // and no further checks.
            if (@object.Properties.Count == 1 && @object.HasProperty("@id", StringComparison.OrdinalIgnoreCase))
            {
                ClearRules();
                return;
            }

            // SchemaTypesOrNull may be null; comparing with true treats that as not a
            // LearningResource.
            if (@object.SchemaTypesOrNull?.Exists(s => s.Equals("LearningResource", StringComparison.Ordinal)) == true)
            {
                ClearRules();
                foreach (ValidatorProperty rule in LearningResourceRules)
                {
                    AddValidatorProperty(rule);
                }
            }

            AddMissingNestedRulesForEachNestedEntity(@object);
            ReportClipsThatShareAStartOffset(@object);
        }

        /// <summary>
        /// Considers only hasPart objects typed Clip whose startOffset is a non-null plain value.
        /// The first clip with a given offset passes and later ones are flagged, so offsets 0, 30,
        /// 30 flag only the third clip.
        /// </summary>
        private static void ReportClipsThatShareAStartOffset(StructuredDataObject video)
        {
            HashSet<string> offsets = null;
            foreach (StructuredDataProperty hasPart in video.Properties)
            {
                StructuredDataObject clip = hasPart.Object;
                if (clip == null || !hasPart.Name.Equals("hasPart", StringComparison.Ordinal) || !IsOfType(clip, "Clip"))
                {
                    continue;
                }

                StructuredDataProperty startOffset = clip.FindProperty("startOffset", StringComparison.Ordinal);
                if (startOffset == null || startOffset.Object != null)
                {
                    continue;
                }

                object raw = startOffset.Value;
                if (raw == null)
                {
                    continue;
                }

                // Decimals are formatted with G29 in the invariant culture, so 30.0m and 30m both
                // become "30" and count as the same offset.
                string key = (raw is decimal dec ? dec.ToString("G29", CultureInfo.InvariantCulture) : raw.ToString()?.Trim()) ?? string.Empty;
                // The set is created only when a clip with a usable offset is found.
                offsets ??= new HashSet<string>(StringComparer.Ordinal);
                if (offsets.Add(key) == false && !startOffset.Error.HasValue)
                {
                    startOffset.Error = ErrorType.ClipStartOffsetNotUnique;
                }
            }
        }

        /// <summary>
        /// For each object-valued property, finds the NestedTypes entry with the same name and adds
        /// that entry's rules from Nested. If the child lacks the expected type, it adds nothing.
        /// </summary>
        private void AddMissingNestedRulesForEachNestedEntity(StructuredDataObject @object)
        {
            foreach (StructuredDataProperty property in @object.Properties)
            {
                if (property.Object == null)
                {
                    continue;
                }

                // Every key in NestedTypes must also be a key in Nested, or the lookup below
                // throws KeyNotFoundException.
                foreach ((string Key, string Type) n in NestedTypes)
                {
                    string name = n.Key;
                    string expected = n.Type;

                    if (!property.Name.Equals(name, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (expected != null && !IsOfType(property.Object, expected))
                    {
                        break;
                    }

                    AddMissingNestedRules(property.Object, Nested[name]);
                    break;
                }
            }
        }

        /// <summary>
        /// Matches the primary SchemaType first, then any entry in SchemaTypesOrNull, both
        /// ordinally.
        /// </summary>
        private static bool IsOfType(StructuredDataObject @object, string schemaType)
        {
            if (string.Equals(@object.SchemaType, schemaType, StringComparison.Ordinal))
            {
                return true;
            }

            return @object.SchemaTypesOrNull?.Contains(schemaType, StringComparer.Ordinal) == true;
        }

        #region TypeRules
        /// <summary>
        /// Also spread into TypeRules, so these rules apply to both VideoObject and
        /// LearningResource objects.
        /// </summary>
        private static readonly ValidatorProperty[] LearningResourceRules =
        [
            // Example: https://schema.org/LearningResource - https://pending.schema.org/LearningVideo

            // docs required
            Required("name"),
            Required("thumbnailUrl"),

            // docs recommended
            Recommended("contentUrl", null, ValidateContentUrl),
            Recommended("hasPart", "Clip"),
            Required("uploadDate"),
            Recommended("description")
        ];

        /// <summary>
        /// The spread copies every LearningResourceRules entry first, so changes there also change
        /// VideoObject validation.
        /// </summary>
        private static readonly ValidatorProperty[] TypeRules =
        [
            // Example: https://schema.org/VideoObject - https://developers.google.com/search/docs/appearance/structured-data/video

            .. LearningResourceRules,

            // docs recommended
            Recommended("embedUrl"),
            Recommended("expires"),
            Recommended("duration", null, ValidateDuration),
            Recommended("interactionStatistic", "InteractionCounter"),
            Recommended("publication", "BroadcastEvent"),
            Recommended("creator", "Person|Organization"),
            Recommended("ineligibleRegion|regionsAllowed")
        ];
        #endregion TypeRules

        #region NestedProperties
        /// <summary>
        /// Built during static initialization, which constructs ClipValidator,
        /// SeekToActionValidator and BroadcastEventValidator to read their TypeRules.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested =
            new Dictionary<string, ValidatorProperty[]>
            {
                // Docs recommended
                { "hasPart", new ClipValidator().TypeRules },
                { "potentialAction", new SeekToActionValidator().TypeRules },
                { "publication", new BroadcastEventValidator().TypeRules },
                { "creator", [
                    Recommended("name|alternateName"),
                    Recommended("url")
                ]},
                { "interactionStatistic", [
                    Recommended("interactionType"),
                    Recommended("userInteractionCount")
                ]},
            };

        /// <summary>
        /// A null Type accepts a child of any schema type.
        /// </summary>
        private static readonly (string Key, string Type)[] NestedTypes =
        [
            (Key: "hasPart", Type: "Clip"),
            (Key: "potentialAction", Type: "SeekToAction"),
            (Key: "publication", Type: "BroadcastEvent"),
            (Key: "creator", Type: null),
            (Key: "interactionStatistic", Type: null)
        ];

        #endregion NestedProperties

        #region Delegates
        /// <summary>
        /// Only non-empty plain values are checked, using the "Duration" primitive check. A failure
        /// sets BreaksGoogleGuidelines and overwrites any error the property already had.
        /// </summary>
        private static void ValidateDuration(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
        {
            string value = property.Value?.ToString();
            if (property.Object == null && !string.IsNullOrEmpty(value)
                && !IsValidPrimitiveValue(value, "Duration", out _))
            {
                property.Error = ErrorType.BreaksGoogleGuidelines;
            }
        }

        /// <summary>
        /// Clears whatever error contentUrl carries when this delegate runs.
        /// </summary>
        private static void ValidateContentUrl(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
        {
            property.Error = null;
        }
        #endregion Delegates
    }
}
