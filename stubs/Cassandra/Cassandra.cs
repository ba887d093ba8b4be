// Stand-in for the DataStax C# driver (CassandraCSharpDriver, namespace Cassandra), which no registry here serves,
// and for the Cassandra server, which can't be had here. Only the members that SPCommon.CassandraService calls.
// Rows are kept in memory for the life of the process; the statements CassandraService sends (INSERT, SELECT by key,
// SELECT COUNT(*), DELETE by key) are run against them. Rows come back in the order they were inserted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cassandra
{
    public class Builder
    {
        /// <summary>
        /// Contact points and credentials are ignored and no host is contacted, so Connect never
        /// fails here, unlike the driver, which throws when no host can be reached.
        /// </summary>
        public Builder AddContactPoints(params string[] addresses)
        {
            return this;
        }

        public Builder WithCredentials(string username, string password)
        {
            return this;
        }

        public Cluster Build()
        {
            return new Cluster();
        }
    }

    public class Cluster : IDisposable
    {
        public static Builder Builder()
        {
            return new Builder();
        }

        public ISession Connect(string keyspace)
        {
            return new Session(keyspace);
        }

        public void Dispose()
        {
        }
    }

    public interface ISession : IDisposable
    {
        PreparedStatement Prepare(string cqlQuery);
        RowSet Execute(BoundStatement statement);
    }

    public class PreparedStatement
    {
        internal readonly string Query;

        internal PreparedStatement(string query)
        {
            Query = query;
        }

        public BoundStatement Bind(params object[] values)
        {
            return new BoundStatement { Query = Query, Values = values };
        }
    }

    public class BoundStatement
    {
        internal string Query;
        internal object[] Values;
    }

    public class Row
    {
        internal Dictionary<string, object> Values;

        public T GetValue<T>(string name)
        {
            return (T)Values[name];
        }
    }

    public class RowSet : IEnumerable<Row>
    {
        internal List<Row> Rows = new List<Row>();

        public IEnumerator<Row> GetEnumerator()
        {
            return Rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal class Session : ISession
    {
        private static readonly Dictionary<string, List<Dictionary<string, object>>> tables = new Dictionary<string, List<Dictionary<string, object>>>();
        private readonly string keyspace;

        public Session(string keyspace)
        {
            this.keyspace = keyspace;
        }

        /// <summary>
        /// Nothing is checked here, unlike the driver, where the server rejects bad CQL at Prepare;
        /// in this stub an unmatched statement fails only at Execute, with NotSupportedException.
        /// </summary>
        public PreparedStatement Prepare(string cqlQuery)
        {
            return new PreparedStatement(cqlQuery);
        }

        public RowSet Execute(BoundStatement statement)
        {
            RowSet result = new RowSet();
            Match insert = Regex.Match(statement.Query, @"^INSERT INTO (\w+) \((.+)\) VALUES");
            Match other = Regex.Match(statement.Query, @"^(?:SELECT (.+)|DELETE) FROM (\w+) WHERE (.+?)( ALLOW FILTERING)?$");
            if (!insert.Success && !other.Success)
                throw new NotSupportedException(statement.Query);
            lock (tables)
            {
                string name = keyspace + "." + (insert.Success ? insert.Groups[1] : other.Groups[2]).Value;
                // A table is made on first use, unlike a real server, which rejects a table that
                // was never created.
                if (!tables.ContainsKey(name))
                    tables[name] = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> table = tables[name];
                if (insert.Success)
                {
                    string[] columns = Regex.Split(insert.Groups[2].Value, @"\s*,\s*");
                    // Each insert appends a row, so a repeated primary key leaves two rows, unlike
                    // Cassandra, where an insert overwrites the row with the same key.
                    table.Add(columns.Select((c, i) => new { c, v = statement.Values[i] }).ToDictionary(x => x.c, x => x.v));
                    return result;
                }
                string[] keys = Regex.Split(other.Groups[3].Value, @"\s+AND\s+").Select(k => k.Split('=')[0].Trim()).ToArray();
                Predicate<Dictionary<string, object>> match = row => keys.Select((k, i) => Equals(row[k], statement.Values[i])).All(x => x);
                if (!other.Groups[1].Success)
                    table.RemoveAll(match);
                else if (other.Groups[1].Value == "COUNT(*)")
                    result.Rows.Add(new Row { Values = new Dictionary<string, object> { { "count", (long)table.FindAll(match).Count } } });
                else
                {
                    string[] columns = Regex.Split(other.Groups[1].Value, @"\s*,\s*");
                    result.Rows.AddRange(table.FindAll(match).Select(row => new Row { Values = columns.ToDictionary(c => c, c => row[c]) }));
                }
            }
            return result;
        }

        public void Dispose()
        {
        }
    }
}
