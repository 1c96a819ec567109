/*
 * Adds coverage and font-display check results for one style sheet on top of the shared
 * code-coverage entity. The other setters go through SetTracked. FontDisplayChecked instead uses
 * volatile reads and writes and calls MarkUnwritten itself, and it also drives HoldsTextForChecks.
 * Reset clears every field so a pooled instance starts out empty.
 */
using System.Threading;
using Dalrotix.Core.ObjectPooling;

namespace Dalrotix.Core.Frontend;

/// <summary>
/// Used as part of <see cref="PageRecord"/> to record specific information about particular style sheet asset.
/// </summary>
public sealed class ParsedStyleSheet : BaseCodeCoverageEntity, IPoolable<ParsedStyleSheet>
{
    private bool _hasCodeCoverage;

    private bool _fontDisplayChecked;
    private int _failedFontDisplayUrls;
    private string? _failedFontDisplayUrlList;
    private int _passedFontDisplayUrls;
    private string? _passedFontDisplayUrlList;

    public bool HasCodeCoverage
    {
        get => _hasCodeCoverage;
        set => SetTracked(ref _hasCodeCoverage, value);
    }

    public bool FontDisplayChecked
    {
        get => Volatile.Read(ref _fontDisplayChecked);
        //  MarkUnwritten so the check's findings get NotRecorded; MarkRecorded happens after the write.
        set
        {
            // Assigning the value it already has does nothing, so MarkUnwritten is not called
            // again.
            if (Volatile.Read(ref _fontDisplayChecked) == value)
            {
                return;
            }

            Volatile.Write(ref _fontDisplayChecked, value);
            MarkUnwritten();
        }
    }

    /// <summary>
    /// True until FontDisplayChecked is set and false afterwards.
    /// </summary>
    protected override bool HoldsTextForChecks => !FontDisplayChecked;

    public int FailedFontDisplayUrls
    {
        get => _failedFontDisplayUrls;
        set => SetTracked(ref _failedFontDisplayUrls, value);
    }

    public string? FailedFontDisplayUrlList
    {
        get => _failedFontDisplayUrlList;
        set => SetTracked(ref _failedFontDisplayUrlList, value);
    }

    public int PassedFontDisplayUrls
    {
        get => _passedFontDisplayUrls;
        set => SetTracked(ref _passedFontDisplayUrls, value);
    }

    public string? PassedFontDisplayUrlList
    {
        get => _passedFontDisplayUrlList;
        set => SetTracked(ref _passedFontDisplayUrlList, value);
    }

    /// <summary>
    /// Declared with new rather than override, so a call made through a BaseCodeCoverageEntity
    /// reference runs only the base reset. Fields are cleared directly, bypassing the tracked and
    /// volatile setters.
    /// </summary>
    public new void Reset()
    {
        base.Reset();

        _hasCodeCoverage = false;
        _fontDisplayChecked = false;
        _failedFontDisplayUrls = 0;
        _failedFontDisplayUrlList = null;
        _passedFontDisplayUrls = 0;
        _passedFontDisplayUrlList = null;
    }
}
