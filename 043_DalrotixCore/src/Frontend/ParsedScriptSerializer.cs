using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Extensions;
using Dapper;

namespace Dalrotix.Core.Frontend;

/// <summary>
/// Takes collection of ParsedScript objects and prepares them for serializing. 
/// </summary>
public sealed class ParsedScriptSerializer(
    ILogger                logger,
    RepeatedEventLog? repeatedEvents = null)
{
    internal const string SerializeFailedTemplate = "Error while serializing parsed scripts {ParsedScriptCount}";
    private readonly ILogger _logger = logger.ForContext<ParsedScriptSerializer>();
    private readonly RepeatedEventLog _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;

    /// <summary>
    /// Iterates over collection of ParsedScript items and sets the additional properties (Original Size, Used Size,
    /// Unused %) and adds those properties with the valid size to return collection.
    /// </summary>
    /// <param name="parsedScripts"></param>
    /// <returns>Collection of ParsedScript objects with relevant properties set.</returns>
    public List<ParsedScript> Serialize(ICollection<ParsedScript> parsedScripts)
    {
        // Items skipped or lost to an exception are absent, so the result can be shorter than the
        // input.
        var retVal = new List<ParsedScript>();

        if (parsedScripts == null || parsedScripts.Count == 0)
        {
            return retVal;
        }

        // Holds the item claimed but not yet added, so a failure part-way through can hand its
        // claim back.
        ParsedScript? claimed = null;

        try
        {
            foreach (var parsedScript in parsedScripts)
            {
                // TakeUnwritten claims the item; an item already claimed or written is skipped, so
                // repeated calls never serialize it twice.
                if (parsedScript == null || !parsedScript.TakeUnwritten())
                {
                    continue;
                }

                claimed = parsedScript;

                // Text can be lost externally between claim and pool release.
                if (parsedScript.TextLength > 0)
                {
                    // When the text is gone the previously stored OrginalSize is kept rather than
                    // overwritten with zero.
                    parsedScript.OrginalSize = parsedScript.TextLength;
                }

                // Used size must be computed before Serialized releases the text buffers.
                parsedScript.UsedSize = parsedScript.TotalUsedSize();
                parsedScript.UnusedPercentage = parsedScript.CalculateUnusedPercentage();

                // Return the text buffers now so the instance can rejoin the pool on the writer's
                // ToBeCommitted pass while BulkInsert is still in flight.
                parsedScript.Serialized();
                retVal.Add(parsedScript);
                // Cleared only after the add, so the catch never returns the claim of an item
                // already in the result.
                claimed = null;
            }
        }
        catch (Exception ex)
        {
            // One failure ends the whole loop; items already added are still returned, later ones
            // stay unclaimed for another pass.
            claimed?.ReturnUnwritten();
            // Repeated failures with the same template and exception can be suppressed so a
            // recurring fault does not flood the log.
            if (_repeatedEvents.ShouldLog(_logger, SerializeFailedTemplate, ex))
            {
                _logger.Error(ex, SerializeFailedTemplate, parsedScripts.Count);
            }
        }

        return retVal;
    }

    /// <summary>
    /// Calls the InitRanges and MarkLoaded methods for ParsedScripts in collection - which reinitialise a ParsedScript based on its original text - because parsed scripts are not kept in memory
    /// across audit phases.
    /// </summary>
    /// <param name="parsedScripts">Collection of ParsedScript objects that are built locally so context menu requests serve without consulting the database cache.</param>
    public static void InitRanges(ICollection<ParsedScript> parsedScripts)
    {
        // Throws on a null collection or null item, unlike Serialize.
        foreach (var script in parsedScripts)
        {
            script.InitRanges();
            script.MarkLoaded();
        }
    }

    public static void BuildUnusedText(ILogger logger, ProcessDatabaseSession processDatabaseSession, ParsedScript script, long urlHash)
    {
        if (script == null)
        {
            logger.Warning("No ParsedScript found for UrlHash: {ParsedScriptUrlHash}", urlHash);
            return;
        }

        // Text already built is never rebuilt or written again.
        if (script.UnusedText.IsNotNullOrEmpty())
        {
            return;
        }

        if (script.OrginalText == null)
        {
            logger.Warning("OrginalText was null when calculating UnusedText for ParsedScript with UrlHash: {ParsedScriptUrlHash}", urlHash);
            return;
        }

        try
        {
            script.InitRanges();

            var sb = ObjectPools.StringBuilderPool.Get();

            try
            {
                var bodyByteLength = script.BodyByteLength;

                // A script with no coverage body is wholly unused, so its whole text is kept.
                if (bodyByteLength == 0)
                {
                    sb.Append(script.OrginalText);
                }

                // Walks by index up to BodyByteLength but also stops at the text length, since the
                // two can differ.
                for (var x = 0; x < bodyByteLength; x++)
                {
                    try
                    {
                        if (x >= script.OrginalText.Length)
                        {
                            break;
                        }

                        var charAtX = script.OrginalText[x];
                        // Whitespace is always kept so the unused text keeps the original line and
                        // indent layout.
                        switch (charAtX)
                        {
                            case '\t':
                            case ' ':
                            case '\n':
                            case '\r':
                                sb.Append(charAtX);
                                break;
                            default:
                                if (script.IsUsed(x))
                                {
                                    // Used characters are dropped, so unused text from "a b" with
                                    // only "a" used is " b".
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
                        // A failure at one index skips that character and carries on with the
                        // rest.
                        logger.Error(ex, "Exception thrown within for loop when calculating UnusedText for ParsedScript with UrlHash: {ParsedScriptUrlHash}", urlHash);
                    }
                }

                script.UnusedText = sb.ToString();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Exception thrown calculating UnusedText for ParsedScript with UrlHash: {ParsedScriptUrlHash}", urlHash);
            }
            finally
            {
                sb.Return();
            }

            // Runs even when the build failed, writing whatever UnusedText holds for this row.
            processDatabaseSession.Execute((connection, transaction) => connection.Execute(
                "UPDATE ParsedScript SET UnusedText = @UnusedText WHERE Id = @Id",
                script,
                transaction
            ));
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Exception thrown when calculating UnusedText for ParsedScript with UrlHash: {ParsedScriptUrlHash}", urlHash);
        }
    }

}
