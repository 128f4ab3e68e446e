/*
 * Runs SQL against PostgreSQL through Npgsql. Connection factories build an NpgsqlConnection and
 * record its connection string. Most commands run on the shared dataConnection and join
 * dataTransaction when one exists. ExistRows and doCountTables instead open their own short-lived
 * connections from connString. OpenConnection must come before BeginTransaction, which then needs
 * EndTransaction or AbortTransaction before another transaction can start.
 */
using Npgsql;
using System;
using System.Data;
using System.Net;

namespace QuizFaber_Database.DataAccess
{
    /// <summary>
    /// PostgreSQL implementation of IDataAccess over Npgsql; its commands take the shared
    /// connection and transaction as their Npgsql types, so they must come from this class's
    /// factories.
    /// </summary>
    public class PostgreSQLDataAcccess : IDataAccess
    {
        public PostgreSQLDataAcccess(string aConnString, bool useNamedParameters, WebProxy proxy) : base(aConnString, useNamedParameters, proxy)
        {
        }

        public PostgreSQLDataAcccess(string address, string serverName, string databaseName, string userName, string password, bool trustedConnection, bool useSSL, string certificateName,
            bool useNamedParameters, string provider, WebProxy proxy, int timeout) : base(address, serverName, databaseName, userName, password, trustedConnection, useSSL, certificateName, useNamedParameters, provider, proxy, timeout)
        {
        }

        protected override IDbConnection ConnectionFactory(string aConnString)
        {
            // connString is kept because ExistRows and doCountTables open separate connections
            // from it, not from the shared dataConnection.
            this.connString = aConnString;
            return new NpgsqlConnection(this.connString);
        }

        protected override IDbConnection ConnectionFactory(string address, string serverName, string databaseName, string userName, string password, bool trustedConnection, bool useSSL,
            string certificateName, int timeout)
        {
            connString = GetConnectionString(address, serverName, databaseName, userName, password, trustedConnection, useSSL, certificateName, timeout);
            return new NpgsqlConnection(this.connString);
        }

        protected override IDbTransaction TransactionFactory()
        {
            // levelOfIsolation comes from the base class; BeginTransaction calls this only after
            // checking that the connection is open and no transaction exists.
            return this.dataConnection.BeginTransaction(this.levelOfIsolation);
        }

        protected override string GetConnectionString(string address, string serverName, string databaseName, string userName, string password, bool trustedConnection, bool useSSL, string certificateName, int timeout)
        {
            // Host is taken from address, while serverName, trustedConnection and certificateName
            // do not appear in the result. Example: address "db", user "u", password "p", database
            // "q", timeout 30 and useSSL true give
            // "Host=db;Username=u;Password=p;Database=q;Timeout=30;Command Timeout=30;SSL
            // Mode=VerifyFull".
            string connectionString = string.Format("Host={0};Username={1};Password={2};Database={3}", address, userName, password, databaseName);
            // A timeout of zero or less adds nothing, leaving Npgsql's defaults. Otherwise the
            // same number of seconds is used for both connecting and running commands.
            if (timeout > 0)
            {
                connectionString += string.Format(";Timeout={0};Command Timeout={0}", timeout);
            }

            if (useSSL)
            {
                // VerifyFull makes Npgsql require a server certificate that validates and matches
                // the host name.
                connectionString += ";SSL Mode=VerifyFull";
            }

            return connectionString;
        }


        public override void OpenConnection()
        {
            // With no connection the call does nothing, so callers get no error after
            // DestroyConnection.
            if (this.dataConnection == null)
            {
                return;
            }

            this.dataConnection.Open();
            // autoConnect is cleared on an explicit open, and CloseConnection sets it back to
            // true.
            this.autoConnect = false;
        }

        public override void CloseConnection()
        {
            if (this.dataConnection == null)
            {
                return;
            }

            this.dataConnection.Close();
            this.autoConnect = true;
        }

        public override void DestroyConnection()
        {
            if (this.dataConnection == null)
            {
                return;
            }

            this.dataConnection.Dispose();
            // Clearing the field makes later open, close and transaction calls no-ops or return
            // false.
            this.dataConnection = null;
        }

        public override bool BeginTransaction()
        {
            // Returns false instead of throwing when the connection is not open or a transaction
            // is already running, so transactions cannot nest.
            if (this.dataConnection != null && this.dataConnection.State == ConnectionState.Open && this.dataTransaction == null)
            {
                this.dataTransaction = this.TransactionFactory();
                this.hasChanged = false;
                return true;
            }
            return false;
        }

        public override bool EndTransaction()
        {
            if (this.dataConnection != null && this.dataConnection.State == ConnectionState.Open && this.dataTransaction != null)
            {
                // If Commit throws, the lines below do not run, so dataTransaction stays set and
                // hasChanged keeps its value.
                this.dataTransaction.Commit();
                this.hasChanged = false;
                this.dataTransaction = null;
                return true;
            }
            return false;
        }

        public override bool AbortTransaction()
        {
            if (this.dataConnection != null && this.dataConnection.State == ConnectionState.Open && this.dataTransaction != null)
            {
                this.dataTransaction.Rollback();
                this.hasChanged = false;
                this.dataTransaction = null;
                return true;
            }
            return false;
        }

        private string GetSelectQuery(DataTable dataTable, string order = null, string filter = null)
        {
            // Table name, filter and order are pasted in as raw SQL text. Example: table "quiz",
            // filter "id=@id" and order "name" give "SELECT * FROM quiz WHERE id=@id ORDER BY
            // name". Values should go in through parameters.
            string query = "SELECT * FROM " + dataTable.TableName;
            if (!string.IsNullOrEmpty(filter))
            {
                query = query + " WHERE " + filter;
            }

            if (!string.IsNullOrEmpty(order))
            {
                query = query + " ORDER BY " + order;
            }

            return query;
        }

        public override bool ExistRows(string sqlQuery)
        {
            var result = false;
            // A separate connection leaves the shared connection and its transaction untouched.
            // Under PostgreSQL's isolation rules, however, it cannot see rows the shared
            // transaction has not yet committed.
            var npgsqlConnection = new NpgsqlConnection(this.connString);
            try
            {
                npgsqlConnection.Open();

                var reader = (new NpgsqlCommand
                {
                    CommandText = sqlQuery,
                    CommandType = CommandType.Text,
                    Connection = npgsqlConnection
                }).ExecuteReader(CommandBehavior.Default);

                if (reader != null && reader.HasRows)
                {
                    result = true;
                }

                reader.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as false, so callers cannot tell an error
                // from an empty result.
                this.LogError(ex.Message);
            }
            finally
            {
                if (npgsqlConnection.State != ConnectionState.Closed)
                {
                    npgsqlConnection.Close();
                }
            }

            return result;
        }

        public override long LastInsertID()
        {
            long result;
            var sqlCommand = this.dataConnection.CreateCommand();
            // LASTVAL returns the value most recently produced by nextval in this session. It must
            // therefore run on the shared connection that did the insert, and it raises an error
            // if no sequence was used yet.
            sqlCommand.CommandText = "SELECT LASTVAL()";

            if (this.dataTransaction != null)
            {
                sqlCommand.Transaction = this.dataTransaction;
            }

            var value = sqlCommand.ExecuteScalar();
            // PostgreSQL returns bigint here, which normally takes the Int64 branch. A Decimal
            // goes through Convert.ToInt32, so a value above the int range throws
            // OverflowException.
            var type = value.GetType().ToString();
            if (type.Contains("UInt64"))
            {
                result = Convert.ToInt64((ulong)value);
            }
            else if (type.Contains("Decimal") || type.Contains("Int32"))
            {
                result = Convert.ToInt32(value);
            }
            else if (type.Contains("System.Int64"))
            {
                result = Convert.ToInt64((long)value);
            }
            else
            {
                result = (long)value;
            }

            return result;
        }

        protected override void DoSelect(DataTable dataTable, string order, string filter, params GenericSqlParameter[] parameters)
        {
            var selectQuery = this.GetSelectQuery(dataTable, order, filter);
            var npgsqlDataAdapter = new NpgsqlDataAdapter(this.GetCommandForSelect(selectQuery, parameters));
            // Maps "Table", the adapter's default source name, to the target table's name so that
            // Fill writes into dataTable instead of a new table.
            npgsqlDataAdapter.TableMappings.Add("Table", dataTable.TableName);
            npgsqlDataAdapter.Fill(dataTable);
        }

        protected override void DoSelectFromSP(DataTable dataTable, string storedProcName, params GenericSqlParameter[] parameters)
        {
            var npgsqlDataAdapter = new NpgsqlDataAdapter(this.GetCommandForSelectSP(storedProcName, parameters));
            npgsqlDataAdapter.TableMappings.Add("Table", dataTable.TableName);
            npgsqlDataAdapter.Fill(dataTable);
        }

        private NpgsqlCommand GetCommandForSelectSP(string storedProcName, params GenericSqlParameter[] parameters)
        {
            var npgsqlCommand = new NpgsqlCommand(storedProcName);
            npgsqlCommand.CommandType = CommandType.StoredProcedure;
            // The as cast yields null if dataConnection is not an NpgsqlConnection, and the
            // command then fails when run.
            npgsqlCommand.Connection = this.dataConnection as NpgsqlConnection;

            if (this.dataTransaction != null)
            {
                npgsqlCommand.Transaction = this.dataTransaction as NpgsqlTransaction;
            }

            foreach (var parameter in parameters)
            {
                // Parameters are added in array order, and each GenericSqlParameter hands over its
                // own SqlParameter object.
                npgsqlCommand.Parameters.Add(parameter.SqlParameter);
            }

            return npgsqlCommand;
        }

        private NpgsqlCommand GetCommandForSelect(string sqlSelect, params GenericSqlParameter[] parameters)
        {
            var npgsqlCommand = new NpgsqlCommand(sqlSelect);
            npgsqlCommand.Connection = this.dataConnection as NpgsqlConnection;

            if (this.dataTransaction != null)
            {
                npgsqlCommand.Transaction = this.dataTransaction as NpgsqlTransaction;
            }

            foreach (var parameter in parameters)
            {
                npgsqlCommand.Parameters.Add(parameter.SqlParameter);
            }

            return npgsqlCommand;
        }

        protected override void DoUpdate(DataTable dataTable, DataRowState rowState)
        {
            // Only rows in rowState are copied. GetChanges returns null when none match, and an
            // empty copy is also skipped.
            var changes = dataTable.GetChanges(rowState);
            if (changes == null)
            {
                return;
            }

            if (changes.Rows.Count == 0)
            {
                return;
            }

            // The command builder derives INSERT, UPDATE and DELETE statements from the metadata
            // of an unfiltered SELECT of the same table. Update and delete statements need the
            // table to have a primary key.
            var dataAdapter = new NpgsqlDataAdapter(this.GetSelectQuery(dataTable), this.dataConnection as NpgsqlConnection);
            var sqlCommandBuilder = new NpgsqlCommandBuilder(dataAdapter);
            var updateCommand = sqlCommandBuilder.GetUpdateCommand();
            var deleteCommand = sqlCommandBuilder.GetDeleteCommand();
            var insertCommand = sqlCommandBuilder.GetInsertCommand();
            // Without a transaction, each generated statement commits on its own.
            if (this.dataTransaction != null)
            {
                updateCommand.Transaction = this.dataTransaction as NpgsqlTransaction;
                deleteCommand.Transaction = this.dataTransaction as NpgsqlTransaction;
                insertCommand.Transaction = this.dataTransaction as NpgsqlTransaction;
            }

            dataAdapter.UpdateCommand = updateCommand;
            dataAdapter.DeleteCommand = deleteCommand;
            dataAdapter.InsertCommand = insertCommand;
            // Update runs on the copy from GetChanges, so only the copy's rows are accepted. The
            // rows in dataTable keep their changed state.
            dataAdapter.Update(changes);
        }

        protected override int doExecuteNonQueryCmd(string cmd)
        {
            var sqlCommand = new NpgsqlCommand(cmd, this.dataConnection as NpgsqlConnection);

            if (this.dataTransaction != null)
            {
                sqlCommand.Transaction = this.dataTransaction as NpgsqlTransaction;
            }

            // Returns the number of rows affected, as reported by Npgsql.
            return sqlCommand.ExecuteNonQuery();
        }

        protected override int doCountTables()
        {
            var count = 0;
            // The using declaration disposes the connection even if GetSchema throws.
            using var npgsqlConnection = new NpgsqlConnection(this.connString);
            npgsqlConnection.Open();
            foreach (DataRow row in npgsqlConnection.GetSchema("tables").Rows)
            {
                var type = (string)row["TABLE_TYPE"];
                // Only "TABLE" and "BASE TABLE" entries are counted, so views and other schema
                // objects are skipped.
                if (type == "TABLE" || type == "BASE TABLE")
                {
                    ++count;
                }
            }
            npgsqlConnection.Close();
            return count;
        }

        public override void Dispose()
        {
            // The null-conditional makes Dispose after DestroyConnection do nothing. The
            // transaction field is not touched here.
            this.dataConnection?.Dispose();
        }
    }
}
