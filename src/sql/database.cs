/*
 * Keeps one lazily created, shared connection for the provider set in General and builds commands
 * on it, including parameterized inserts from a Record. General must be assigned before Conn is
 * first read.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Utils;

namespace sql
{
    public abstract class database
    {
        public static database General = null;

        private static IDbConnection conn_ = null;

        public static IDbConnection Conn
        {
            get
            {
                // The connection is created once from General and then reused; it is reopened
                // whenever its state is not Open.
                if (conn_ == null)
                    conn_ = General.Connect();

                if (conn_.State != ConnectionState.Open)
                    conn_.Open();

                return conn_;
            }
        }

        protected abstract IDbConnection Connect();

        public static IDbCommand Command(IDbConnection conn, String sql)
        {
            IDbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;

            return cmd;
        }

        public static IDbCommand Select(IDbConnection conn, String query)
        {
            return Command(conn, query);
        }

        public static IDbCommand InsertCommand(IDbConnection conn, IDbTransaction trans, String table, Record record)
        {
            IDbCommand cmd = Command(conn, "");
            List<String> names = new List<String>();

            cmd.Transaction = trans;

            foreach (KeyValuePair<String, Object> v in record)
            {
                IDbDataParameter p = cmd.CreateParameter();
                p.ParameterName = "@p" + names.Count;
                // Providers need DBNull.Value rather than null to send SQL NULL.
                p.Value = v.Value ?? DBNull.Value;
                cmd.Parameters.Add(p);
                names.Add(p.ParameterName);
            }

            // Keys enumerate in the same order as the loop above, so the columns line up with @p0,
            // @p1 and so on; a record { a = 1, b = null } into t gives insert into t (`a`, `b`)
            // values (@p0, @p1).
            cmd.CommandText = "insert into " + table + " (`" + String.Join("`, `", record.Keys) + "`) values (" + String.Join(", ", names) + ")";

            return cmd;
        }

        public static IDbTransaction BeginTransaction(IDbConnection conn)
        {
            return conn.BeginTransaction();
        }
    }
}
