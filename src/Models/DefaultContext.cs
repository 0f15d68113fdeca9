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
        public DefaultContext() : base("name=DefaultConnection")
        {
        }
    }

    public static class MultipleResultSets
    {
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
                _resultSets.Add((adapter, reader) => adapter.ObjectContext.Translate<TResult>(reader).ToList());
                return this;
            }

            public List<IEnumerable> Execute()
            {
                var results = new List<IEnumerable>();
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
