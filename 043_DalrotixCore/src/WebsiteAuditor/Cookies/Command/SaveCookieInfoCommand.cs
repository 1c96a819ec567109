using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Cookies.Command
{
    /// <summary>
    /// Saves cookie info to the database.
    /// - Inserts rows that do not exist
    /// - Updates rows that already exist
    /// </summary>
    public sealed class SaveCookieInfoCommand : DatabaseCommandBase
    {
        private readonly ICollection<CookieInfo> _cookies;

        public SaveCookieInfoCommand(ICollection<CookieInfo> cookies)
        {
            _cookies = cookies;
        }

        /// <summary>
        /// Null entries are skipped, and an Id above zero marks a row to update. An Id of zero
        /// marks a row to insert, and a negative Id is neither updated nor inserted.
        /// </summary>
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            if (_cookies == null || _cookies.Count == 0)
            {
                return;
            }

            // Update existing rows
            var updateCookieInfos = _cookies.Where(c => c != null && c.Id > 0).ToList();
            if (updateCookieInfos.HasItems())
            {
                // All existing rows go through one Execute call, which Dapper runs once for each
                // item in the list.
                string sql = SqliteSqlBuilder.Update<CookieInfo>(null);
                connection.Execute(sql, updateCookieInfos, transaction);
            }

            // Insert new rows
            List<CookieInfo> insertCookieInfos = _cookies.Where(c => c != null && c.Id == 0).ToList();
            if (insertCookieInfos.HasItems())
            {
                // Inserts run one at a time, so each cookie can be given back the row id the
                // database just assigned. Saving the same object again then turns the insert into
                // an update.
                string sql = SqliteSqlBuilder.InsertWithRowId<CookieInfo>();

                // Execute sql
                foreach (CookieInfo cookieInfo in insertCookieInfos)
                {
                    if (cookieInfo != null)
                    {
                        // Using InsertWithRowId so that the ids of the items are updated with the new ids
                        cookieInfo.Id = connection.Query<long>(sql, cookieInfo, transaction).FirstOrDefault();
                    }
                }
            }
        }
    }
}
