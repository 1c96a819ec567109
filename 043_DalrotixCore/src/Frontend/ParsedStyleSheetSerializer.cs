using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Extensions;
using Dapper;

namespace Dalrotix.Core.Frontend;

public sealed class ParsedStyleSheetSerializer(
    ILogger                logger,
    RepeatedEventLog? repeatedEvents = null)
{
    internal const string SerializeFailedTemplate = "Error while serializing parsed style sheets {ParsedStyleSheetCount}";
    private readonly ILogger _logger = logger.ForContext<ParsedStyleSheetSerializer>();
    private readonly RepeatedEventLog _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;

    /// <summary>
    /// Iterates over collection of ParsedStyleSheet items and sets the additional properties (Original Size, Used Size,
    /// Unused %) and adds those properties with the valid size to return collection.
    /// </summary>
    /// <param name="parsedStyleSheets"></param>
    /// <returns>Collection of ParsedStyleSheet objects with relevant properties set.</returns>
    public List<ParsedStyleSheet> Serialize(ICollection<ParsedStyleSheet> parsedStyleSheets)
    {
        var retVal = new List<ParsedStyleSheet>();

        if (parsedStyleSheets == null || parsedStyleSheets.Count == 0)
        {
            return retVal;
        }

        // Holds the item claimed but not yet added, so a failure can hand its claim back.
        ParsedStyleSheet? claimed = null;

        try
        {
            foreach (var parsedStyleSheet in parsedStyleSheets)
            {
                // TakeUnwritten claims the item; claimed or already written items are skipped.
                if (parsedStyleSheet == null || !parsedStyleSheet.TakeUnwritten())
                {
                    continue;
                }

                claimed = parsedStyleSheet;

                // Text can be lost externally between claim and pool release.
                if (parsedStyleSheet.TextLength > 0)
                {
                    // When the text is gone the earlier OrginalSize is kept rather than zeroed.
                    parsedStyleSheet.OrginalSize = parsedStyleSheet.TextLength;
                }

                // Sizes must be computed before Serialized releases the text buffers.
                parsedStyleSheet.UsedSize = parsedStyleSheet.TotalUsedSize();
                parsedStyleSheet.UnusedPercentage = parsedStyleSheet.CalculateUnusedPercentage();

                // Return the text buffers now so the instance can rejoin the pool on the writer's
                // ToBeCommitted pass while BulkInsert is still in flight.
                parsedStyleSheet.Serialized();
                retVal.Add(parsedStyleSheet);
                // Cleared after the add so the catch never returns an item already in the result.
                claimed = null;
            }
        }
        catch (Exception ex)
        {
            // One failure ends the loop; items already added are still returned and later ones
            // stay unclaimed.
            claimed?.ReturnUnwritten();
            if (_repeatedEvents.ShouldLog(_logger, SerializeFailedTemplate, ex))
            {
                _logger.Error(ex, SerializeFailedTemplate, parsedStyleSheets.Count);
            }
        }

        return retVal;
    }

    /// <summary>
    /// Calls the InitRanges and MarkLoaded methods for ParsedStyleSheet instances in collection - which reinitialise a ParsedStyleSheet based on its original text - because parsed style sheets are not kept in memory
    /// across audit phases.
    /// </summary>
    /// <param name="parsedStyleSheets">Collection of ParsedStyleSheet objects that are built locally so context menu requests serve without consulting the database cache.</param>
    public static void InitRanges(ICollection<ParsedStyleSheet> parsedStyleSheets)
    {
        foreach (var styleSheet in parsedStyleSheets)
        {
            styleSheet.InitRanges();
            styleSheet.MarkLoaded();
        }
    }

    public static void BuildUnusedText(ILogger logger, ProcessDatabaseSession processDatabaseSession, ParsedStyleSheet styleSheet, long urlHash)
    {
        if (styleSheet == null)
        {
            logger.Warning("No ParsedStyleSheet found for UrlHash: {ParsedStyleSheetUrlHash}", urlHash);
            return;
        }

        // Text already built is never rebuilt or written again.
        if (styleSheet.UnusedText.IsNotNullOrEmpty())
        {
            return;
        }

        if (styleSheet.OrginalText == null)
        {
            logger.Warning("OrginalText was null when calculating UnusedText for ParsedStyleSheet with UrlHash: {ParsedStyleSheetUrlHash}", urlHash);
            return;
        }

        try
        {
            styleSheet.InitRanges();

            // Zero means no coverage body, handled in the else branch as fully unused.
            var bodyByteLength = styleSheet.BodyByteLength;

            if (bodyByteLength > 0)
            {
                var sb = ObjectPools.StringBuilderPool.Get();

                try
                {
                    for (var x = 0; x < bodyByteLength; x++)
                    {
                        try
                        {
                            // Stops at the text length in case it is shorter than BodyByteLength.
                            if (x >= styleSheet.OrginalText.Length)
                            {
                                break;
                            }

                            var charAtX = styleSheet.OrginalText[x];
                            // Whitespace is always kept so the layout matches the original; used
                            // characters are dropped.
                            switch (charAtX)
                            {
                                case '\t':
                                case ' ':
                                case '\n':
                                case '\r':
                                    sb.Append(charAtX);
                                    break;
                                default:
                                    if (styleSheet.IsUsed(x))
                                    {
                                        sb.Append(string.Empty);
                                    }
                                    else
                                    {
                                        sb.Append(charAtX);
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure at one index skips that character only.
                            logger.Error(ex, "Exception thrown within for loop when calculating UnusedText for ParsedStyleSheet with UrlHash: {ParsedStyleSheetUrlHash}", urlHash);
                        }
                    }

                    styleSheet.UnusedText = sb.ToString();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Exception thrown calculating UnusedText for ParsedStyleSheet with UrlHash: {ParsedStyleSheetUrlHash}", urlHash);
                }
                finally
                {
                    sb.Return();
                }
            }
            else
            {
                //  If there are no code coverage ranges then this stylesheet is completely unused so all of it is unused.
                styleSheet.UnusedText = styleSheet.OrginalText;
            }

            // Runs even when the build failed, writing whatever UnusedText holds.
            processDatabaseSession.Execute((connection, transaction) => connection.Execute(
                "UPDATE ParsedStyleSheet SET UnusedText = @UnusedText WHERE Id = @Id",
                styleSheet,
                transaction
            ));
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Exception thrown when calculating UnusedText for ParsedStyleSheet with UrlHash: {ParsedStyleSheetUrlHash}", urlHash);
        }
    }
}
