/*
 * Uses a single SQLite file at the given path for the SQL store: connections use a file URI
 * connection string, the database counts as existing when the file exists, and creating it makes
 * an empty file.
 */
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace Common
{
    public class SQLiteCommunication2 : SQLCommunication2
    {
        public SQLiteCommunication2(string fullPathToDb)
        {
            _fullPathName = fullPathToDb;
            _connectionString = "URI=file:" + fullPathToDb;
        }

        protected override DbConnection CreateConnection()
        {
            return new SQLiteConnection(_connectionString);
        }

        protected override DbCommand CreateCommand(string statement, DbConnection connection)
        {
            // The cast requires a SQLiteConnection from CreateConnection; any other DbConnection
            // type makes it throw InvalidCastException.
            return new SQLiteCommand(statement, (SQLiteConnection)connection);
        }

        protected override bool CheckIfDatabaseExists()
        {
            // Any file at the path counts as the database, whatever it contains.
            return File.Exists(_fullPathName);
        }

        protected override void CreateDatabase()
        {
            SQLiteConnection.CreateFile(_fullPathName);
        }

        /// <summary>
        /// Any row in sqlite_master with this name counts, including an index or view of the same
        /// name. Query errors are passed on.
        /// </summary>
        public override bool CheckTableExists(string tableName)
        {
            bool result = false;
            string sql = "SELECT name FROM sqlite_master WHERE name = @name;";
            using (var connection = CreateConnection())
            {
                connection.Open();

                using (var command = CreateCommand(sql, connection))
                {
                    var nameParameter = command.CreateParameter();
                    nameParameter.ParameterName = "@name";
                    nameParameter.Value = tableName;
                    command.Parameters.Add(nameParameter);

                    try
                    {
                        DbDataReader reader = command.ExecuteReader();
                        // One matching row sets the result to true; with no rows it stays false.
                        if (reader.HasRows)
                            result = true;
                        reader.Close();
                        connection.Close();
                    }
                    catch (System.Exception)
                    {
                        // The connection is closed before the exception is rethrown; the using
                        // block also disposes it.
                        connection.Close();
                        throw;
                    }
                }
            }

            return result;

        }

        private string _connectionString;
        private string _fullPathName;
    }
}
