/*
 * Opens one SQL Server connection per instance, using a connection string found in the YAML
 * configuration. Every stored-procedure call is built on that connection through Command, which
 * also enlists the call in the transaction opened by BeginTransaction, if there is one. The
 * configuration must be loaded before construction. Disposing the helper closes the connection,
 * and a transaction still uncommitted at that point is disposed with it and rolled back.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Dorrevio.Net.Utility
{
    /// <summary>
    /// Runs stored procedures on the database named by a connection string of the YAML config
    /// (section connectionStrings), passing the values in order as @p1..@pN.
    /// </summary>
    public class SqlHelper : IDisposable
    {
        private readonly SqlConnection mConnection;
        private SqlTransaction mTransaction;

        public SqlHelper(string dbName)
        {
            // This also throws when LoadYamlConfiguration has not run yet, because lookups then
            // find nothing.
            var cs = YamlConfManager.GetScalarValue("connectionStrings", dbName)
                ?? throw new InvalidOperationException("No connection string for " + dbName);
            mConnection = new SqlConnection(cs);
            mConnection.Open();
        }

        private SqlCommand Command(string procName, object[] values)
        {
            var cmd = new SqlCommand(procName, mConnection, mTransaction) { CommandType = CommandType.StoredProcedure };
            // A null values array adds no parameters; the values {5, null} become @p1 = 5 and @p2
            // = NULL.
            for (int i = 0; i < (values?.Length ?? 0); i++)
            {
                // A list of SqlDataRecord goes as a table-valued parameter.
                if (values[i] is System.Collections.Generic.IEnumerable<Microsoft.SqlServer.Server.SqlDataRecord> rows)
                    cmd.Parameters.Add(new SqlParameter("@p" + (i + 1), SqlDbType.Structured) { Value = rows });
                else
                    cmd.Parameters.AddWithValue("@p" + (i + 1), values[i] ?? DBNull.Value);
            }
            return cmd;
        }

        public SqlDataReader ExecuteReader(string procName, params object[] values) => Command(procName, values).ExecuteReader();

        public int? ExecuteScalar(string procName, params object[] values)
        {
            object v = Command(procName, values).ExecuteScalar();
            // Convert.ToInt32 rounds half to even, so a decimal 2.5 gives 2, and a value that is
            // not numeric throws.
            return v == null || v is DBNull ? (int?)null : Convert.ToInt32(v);
        }

        public int ExecuteNonQuery(string procName, params object[] values) => Command(procName, values).ExecuteNonQuery();

        public DataSet ExecuteDataSet(string procName, params object[] values)
        {
            var ds = new DataSet();
            using (var adapter = new SqlDataAdapter(Command(procName, values)))
                adapter.Fill(ds);
            return ds;
        }

        /// <summary>
        /// A second call before CommitTransaction throws, because a SqlConnection allows only one
        /// transaction at a time.
        /// </summary>
        public void BeginTransaction() => mTransaction = mConnection.BeginTransaction();

        public void CommitTransaction()
        {
            mTransaction?.Commit();
            mTransaction = null;
        }

        public void Dispose()
        {
            mTransaction?.Dispose();
            mConnection.Dispose();
        }
    }
}
