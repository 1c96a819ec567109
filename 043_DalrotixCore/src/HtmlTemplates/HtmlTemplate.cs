/*
 * Holds one HTML template record whose hint statistics exist twice, as HintStatistics objects and
 * as JSON strings. Serialize refreshes both strings from the objects, and Deserialize rebuilds
 * each object only from a non-empty string. Callers therefore run Serialize before persisting the
 * strings and Deserialize after loading them.
 */
using System;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Hints;
using Dalrotix.Json;

namespace Dalrotix.Core.HtmlTemplates;

public sealed class HtmlTemplate
{
    [MigrationIgnore]
    public int[] HintCounts { get; set; }

    [MigrationIgnore]
    public byte[] TriggeredHints { get; set; }

    public int Id { get; set; }

    public int MergedInToHtmlTemplateId { get; set; }

    public string Name { get; set; }

    public int Count { get; set; }

    public int PreviousCount { get; set; }

    public int TemplateNumber { get; set; }

    public string AutoTemplateName { get; set; }

    public HintStatistics HintStatistics { get; set; }

    public string SerializedHintStatistics { get; set; }

    public HintStatistics PreviousHintStatistics { get; set; }

    public string SerializedPreviousHintStatistics { get; set; }

    public string GoogleDriveFolderId { get; set; }

    public bool Updated { get; set; }

    /// <summary>
    /// Both statistics start as empty objects, so Serialize has something to write on a fresh
    /// instance and Deserialize with empty strings keeps these defaults.
    /// </summary>
    public HtmlTemplate()
    {
        HintStatistics = new HintStatistics();
        PreviousHintStatistics = new HintStatistics();
    }

    public void Deserialize()
    {
        if (SerializedHintStatistics.IsNotNullOrEmpty())
        {
            HintStatistics = JsonHelper.Deserialize<HintStatistics>(SerializedHintStatistics.AsMemory());
        }

        if (SerializedPreviousHintStatistics.IsNotNullOrEmpty())
        {
            PreviousHintStatistics = JsonHelper.Deserialize<HintStatistics>(SerializedPreviousHintStatistics.AsMemory());
        }
    }

    public void Serialize()
    {
        SerializedHintStatistics = JsonHelper.Serialize(HintStatistics);
        SerializedPreviousHintStatistics = JsonHelper.Serialize(PreviousHintStatistics);
    }
}
