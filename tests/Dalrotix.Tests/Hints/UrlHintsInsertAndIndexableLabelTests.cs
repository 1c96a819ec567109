using Dalrotix.Core.Hints.Urls.Commands;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;
using UrlHintBits = Dalrotix.Core.Hints.Urls.UrlHints;

namespace Dalrotix.Tests.Hints;

public class UrlHintsInsertAndIndexableLabelTests
{
    // The command writes the given URL hints through the connection and transaction it is handed.
    [Fact]
    public void InsertUrlHintsCommandWritesTheRows()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        new CreateUrlHintsTableCommand().Execute(connection, null!);

        using (var transaction = connection.BeginTransaction())
        {
            new InsertUrlHintsCommand([new UrlHintBits(11, [1, 2]), new UrlHintBits(12, [4])]).Execute(connection, transaction);
            transaction.Commit();
        }

        var rows = connection.Query<(long UrlHash, byte[] Hints)>("SELECT UrlHash, Hints FROM UrlHints ORDER BY UrlHash").ToList();
        Assert.Equal(2, rows.Count);
        Assert.Equal(new byte[] { 1, 2 }, rows[0].Hints);
    }

    // An external AMP canonical URL is not indexable, so it is not labelled Indexable.
    [Fact]
    public void ExternalAmpStatusIsNotLabelledIndexable()
    {
        Assert.Equal("External AMP canonical", IndexableStatusString.ToString(IndexableStatus.ExternalAmp));
        Assert.Equal("External", IndexableStatusString.ToStringSimplified(IndexableStatus.ExternalAmp, isSubdomain: false));
    }
}
