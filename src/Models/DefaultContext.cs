/*
 * Ties Entity Framework to the DefaultConnection connection string and checks ticket visibility
 * with one parameterised query. It also adds an extension that runs one SqlCommand and reads its
 * result sets in order, each as a list of the type registered for that position.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;

namespace bralenia.Models
{
    public class DefaultContext : DbContext
    {
        /// <summary>
        /// The name= form makes EF look the string up in the config file and throw if
        /// DefaultConnection is missing, instead of treating it as a database name.
        /// </summary>
        public DefaultContext() : base("name=DefaultConnection")
        {
        }

        // Whether the user raised or holds the ticket, may view its requester's or assignee's tickets, or has its brand's client access.
        public bool CanViewTicket(int ticket_id, string user_id)
        {
            // Any() makes this a yes/no check that is true once one row comes back; a ticket_id
            // absent from vw_ticket_list gives false, and permission rows count only while
            // status_flag is '1'.
            return Database.SqlQuery<int>(@" select ticket_id from vw_ticket_list where ticket_id=@ticket_id and (@user_id in (requester, assignee)"
                + " or requester in (select access_to from tbl_TicketView_permissions where user_id=@user_id and status_flag='1')"
                + " or assignee in (select access_to from tbl_TicketView_permissions where user_id=@user_id and status_flag='1')"
                + " or brand_id in (select brand_id from tbl_TicketAccess_Permissions_Client where access_to=@user_id and status_flag='1'))",
                new SqlParameter("@ticket_id", ticket_id), new SqlParameter("@user_id", user_id)).Any();
        }
    }

    public static class MultipleResultSets
    {
        /// <summary>
        /// db.MultipleResults(cmd).With&lt;A&gt;().With&lt;B&gt;().Execute() returns a list whose
        /// item 0 is a List&lt;A&gt; from the first result set and item 1 a List&lt;B&gt; from the
        /// second.
        /// </summary>
        public static MultipleResultSetWrapper MultipleResults(this DbContext db, SqlCommand command)
        {
            return new MultipleResultSetWrapper(db, command);
        }

        public class MultipleResultSetWrapper
        {
            private readonly DbContext _db;
            private readonly SqlCommand _command;
            private readonly List<System.Func<IObjectContextAdapter, System.Data.Common.DbDataReader, IEnumerable>> _resultSets = new List<System.Func<IObjectContextAdapter, System.Data.Common.DbDataReader, IEnumerable>>();

            public MultipleResultSetWrapper(DbContext db, SqlCommand command)
            {
                _db = db;
                _command = command;
            }

            public MultipleResultSetWrapper With<TResult>()
            {
                // ToList reads the whole set now; a deferred query would only read after
                // NextResult had already moved the reader on.
                _resultSets.Add((adapter, reader) => adapter.ObjectContext.Translate<TResult>(reader).ToList());
                return this;
            }

            public List<IEnumerable> Execute()
            {
                var results = new List<IEnumerable>();
                // Execute disposes the context and its connection, so both the wrapper and the
                // DbContext it was built from serve one call only.
                using (_db)
                using (var connection = _db.Database.Connection)
                {
                    connection.Open();
                    _command.Connection = (SqlConnection)connection;
                    using (var reader = _command.ExecuteReader())
                    {
                        var adapter = (IObjectContextAdapter)_db;
                        foreach (var resultSet in _resultSets)
                        {
                            results.Add(resultSet(adapter, reader));
                            reader.NextResult();
                        }
                    }
                }
                return results;
            }
        }
    }
}
