/*
 * Holds audit results for one URL as plain auto-properties with no logic, so every value is
 * whatever other code assigns. Most members are nullable booleans marked with the Accessibility
 * audit scope, so each has three states and starts as null on a new instance. The class ends with
 * the list of detected technologies, the parsed structured-data objects and two nullable schema
 * counts marked with the Schema scope. Those two counts are the only members here that also carry
 * a report column attribute.
 */
using System.Collections.Generic;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

public sealed partial class UrlResource
{
    /// <summary>
    /// Every rule flag in this class starts as null, and a check reads differently on null than on
    /// false. When DefinitionList is null, DefinitionList == false is false, DefinitionList != true
    /// is true and DefinitionList.GetValueOrDefault() is false. Callers should pick the comparison
    /// that keeps an unset flag apart from a false one.
    /// </summary>
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? DefinitionList { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? Dlitem { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? DocumentTitle { get; set; }
    /// <summary>
    /// DuplicateId, DuplicateIdActive and DuplicateIdAria are three independent auto-properties.
    /// Assigning one leaves the other two as they were, so any link between them must be kept by
    /// the code that sets them.
    /// </summary>
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? DuplicateId { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? HtmlHasLang { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? HtmlLangValid { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ImageAlt { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? InputImageAlt { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? Label { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LayoutTable { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LinkName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? List { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ListItem { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? Marquee { get; set; }
    /// <summary>
    /// MetaRefresh has a separate MetaRefreshNoExceptions flag near the end of the class, and
    /// MetaViewport has a separate MetaViewportLarge. Nothing here derives one from the other, so
    /// each pair can hold any mix of null, true and false.
    /// </summary>
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? MetaRefresh { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? MetaViewport { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ObjectAlt { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? SkipLink { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? Tabindex { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? TableFakeCaption { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? TdHasHeader { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? TargetSize { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? TdHeadersAttr { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ThHasDataCells { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ValidLang { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? VideoCaption { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? VideoDescription { get; set; }

    /// <summary>
    /// These rules follow the same tri-state convention as the group above. Grouping them is only
    /// for readability, because every rule carries the same Accessibility scope.
    /// </summary>
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AreaAlt { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaCommandName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaHiddenFocus { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaInputFieldName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaMeterName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaProgressbarName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaRoledescription { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaToggleFieldName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaTooltipName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? Blink { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? DuplicateIdActive { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? DuplicateIdAria { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? FormFieldMultipleLabels { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? FrameFocusableContent { get; set; }
    /// <summary>
    /// This class treats FrameTitle, FrameTitleUnique and FrameTested as unrelated storage slots.
    /// Setting FrameTested to false, for instance, does not clear or change the other two.
    /// </summary>
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? FrameTitle { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? HtmlXmlLangMismatch { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? InputButtonName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? NestedInteractive { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? NoAutoplayAudio { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? RoleImgAlt { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ScrollableRegionFocusable { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? SelectName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ServerSideImageMap { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? SvgImgAlt { get; set; }


    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AutocompleteValid { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AvoidInlineSpacing { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaAllowedRole { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaDialogName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaText { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaTreeitemName { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? EmptyHeading { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? EmptyTableHeader { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? FrameTested { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? FrameTitleUnique { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? HeadingOrder { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ImageRedundantAlt { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LabelTitleOnly { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LandmarkBannerIsTopLevel { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LandmarkComplementaryIsTopLevel { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LandmarkContentinfoIsTopLevel { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LandmarkMainIsTopLevel { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LandmarkNoDuplicateBanner { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LandmarkNoDuplicateContentinfo { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LandmarkNoDuplicateMain { get; set; }
    /// <summary>
    /// LandmarkOneMain and LandmarkNoDuplicateMain are separate flags, and the class does not check
    /// that they agree. Both may be true, both may be false, or either may be null at the same
    /// time.
    /// </summary>
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LandmarkOneMain { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LandmarkUnique { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? MetaViewportLarge { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? PageHasHeadingOne { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? PresentationRoleConflict { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ScopeAttrValid { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? TableDuplicateName { get; set; }


    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ColorContrastEnhanced { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? IdenticalLinksSamePurpose { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? CssOrientationLock { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? FocusOrderSemantics { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? HiddenContent { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LabelContentNameMismatch { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LinkInTextBlock { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? PAsHeading { get; set; }


    /// <summary>
    /// LandmarkRegion and MetaRefreshNoExceptions close the rule flags and are declared the same
    /// way as the rest. Every rule in this class is a bool? with the Accessibility scope, and none
    /// has a report column.
    /// </summary>
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? LandmarkRegion { get; set; }
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? MetaRefreshNoExceptions { get; set; }

    /// <summary>
    /// Technologies has no attribute and no initializer, so it is neither scoped nor reported by
    /// attribute here and is null on a new instance. Code that adds to it must assign a list first,
    /// and because the declared type is IList, any list implementation can be assigned.
    /// </summary>
    public IList<UrlWappalyzerApplication> Technologies { get; set; }

    /// <summary>
    /// StructuredDataObjects is also null until assigned and holds the parsed objects themselves,
    /// while SchemaEntities below is a separate count. Nothing in the class keeps that count equal
    /// to this list's Count, so a page with three objects and SchemaEntities still null is a valid
    /// state.
    /// </summary>
    public List<StructuredDataObject> StructuredDataObjects { get; set; }
    /// <summary>
    /// Unlike the rule flags, this count and the failed count below carry ReportColumn, so they
    /// appear as report columns only for URLs in the Internal scope. Null here means structured
    /// data was not counted for the page, which differs from a page that has zero entities.
    /// </summary>
    [ReportColumn("Schema Entities", "Structured Data", scopes: ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Schema)]
    public int? SchemaEntities { get; set; }
    /// <summary>
    /// FailedSchemaEntities shares the Structured Data group and the Internal scope with
    /// SchemaEntities but is set on its own. No rule here keeps it at or below SchemaEntities, and
    /// either may be null while the other holds a number, for example 4 entities with the failed
    /// count still unset.
    /// </summary>
    [ReportColumn("Schema Entities (Failed)", "Structured Data", scopes: ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Schema)]
    public int? FailedSchemaEntities { get; set; }
}
