/*
 * Keeps the ProcessDatabaseSession given to its constructor in a private field. It exposes no
 * members that use the session.
 */
using System.Collections.Concurrent;
using Dalrotix.Core.Data;


namespace Dalrotix.Core.Seo
{
    public class ResponseVsRenderClient
    {
        private readonly ProcessDatabaseSession _processDatabaseSession;

        public ResponseVsRenderClient(ProcessDatabaseSession processDatabaseSession)
        {
            _processDatabaseSession = processDatabaseSession;
        }
    }

}
