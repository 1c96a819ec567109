/*
 * Contract exposing a database path string that can be read and set.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabasePath
{
    string DatabasePath { get; set; }

}
