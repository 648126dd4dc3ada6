/*
 * Supplies MySQL connections to the database base class from a connection string that is built
 * once at construction.
 */
using System;
using System.Data;

using MySqlConnector;

namespace sql
{
    public class MySqlDatabase : database
    {
        private String connectionString_;

        public MySqlDatabase(String server, String database, String user, String password)
        {
            MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder();
            b.Server = server;
            b.Database = database;
            b.UserID = user;
            b.Password = password;

            connectionString_ = b.ConnectionString;
        }

        protected override IDbConnection Connect()
        {
            // The connection is returned unopened; database.Conn opens it on first use.
            return new MySqlConnection(connectionString_);
        }
    }
}
