/*
 * Stamps a preset index onto every hint of type Hint or Insight in HintsClient.Hints, looking each
 * one up in HintIndexMapping by hint id, and does this at most once per process. Initialize runs
 * under a lock and sets a flag only after the loop, so callers that race wait for it and later
 * calls return at once. The lookup members forward straight to HintIndexMapping and do not need
 * Initialize to have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Serilog;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.Hints.Analysis
{
    /// <summary>
    /// Manager for hint indexes, using preset indexes from the index mapping
    /// </summary>
    public static class HintIndexManager
    {
        /// <summary>
        /// Guards _initialized. IsInitialized takes the same lock, so a reader blocks until a
        /// running Initialize has finished.
        /// </summary>
        private static readonly Lock _lock = new Lock();
        private static bool _initialized = false;

        /// <summary>
        /// Initialize with hint list, assigning indexes to hints based on preset mapping
        /// </summary>
        public static void Initialize(ILogger logger)
        {
            using (_lock.EnterScope())
            {
                if (_initialized)
                    return;

                // Only Hint and Insight hints get an index; hints of other types keep whatever
                // HintIndex they had.
                var allHints = HintsClient.Hints
                    .Where(h => h.Type == HintType.Hint || h.Type == HintType.Insight)
                    .ToList();

                foreach (var hint in allHints)
                {
                    var index = HintIndexMapping.GetIndex(hint.Id);
                    // A negative lookup result means the id has no mapping. It is stored as null
                    // rather than as a negative index, and one warning is logged for each such
                    // hint.
                    hint.HintIndex = index >= 0 ? index : null;
                    if (index < 0)
                    {
                        logger.Warning(
                            "Hint {HintId} has no index mapping. The HintIndexMapping.json file may need to be updated and rebuilt.",
                            hint.Id);
                    }
                }

                // Set after the loop, so if a lookup throws, the flag stays false and the next
                // call tries again.
                _initialized = true;
                logger.Information(
                    "Hint index manager initialized with {HintCount} hints and max index {MaxIndex}",
                    allHints.Count, HintIndexMapping.MaxIndex);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetIndex(string hintId)
        {
            return HintIndexMapping.GetIndex(hintId);
        }

        public static int MaxIndex => HintIndexMapping.MaxIndex;

        public static IReadOnlyDictionary<string, int> GetAllIndexes()
        {
            return HintIndexMapping.GetAllMappings();
        }

        public static bool IsInitialized
        {
            get
            {
                using (_lock.EnterScope())
                {
                    return _initialized;
                }
            }
        }
    }
}
