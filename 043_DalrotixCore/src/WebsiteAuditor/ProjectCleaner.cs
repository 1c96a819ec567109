/*
 * Keeps the application and main database session given to its constructor. Its private
 * DeleteProjects walks the immediate subdirectories of the application data directory, taking each
 * one's full path, and DeleteAudits has no body.
 */
using Dalrotix.Core.Data;
using System.IO;

namespace Dalrotix.Core.WebsiteAuditor
{
    internal class ProjectCleaner
    {
        private readonly Application _application;
        private readonly MainDatabaseSession _mainDatabaseSession;

        public ProjectCleaner(Application application, MainDatabaseSession mainDatabaseSession)
        {
            _application = application;
            _mainDatabaseSession = mainDatabaseSession;
        }

        private void DeleteProjects()
        {
            var dirInfo = new DirectoryInfo(_application.ApplicationDataDirectory);

            var projectDirs = dirInfo.GetDirectories();
            foreach (var projectDir in projectDirs)
            {
                var title = projectDir.FullName;
            }
        }

        private void DeleteAudits()
        {
        }
    }
}
