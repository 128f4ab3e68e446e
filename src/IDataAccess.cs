/*
 * Defines the shared shape of a database accessor. Derived classes supply the connection and
 * transaction factories, the connection-string builder and the Do/do workers. The public Select,
 * SelectFromSP, Update, ExecuteNonQueryCmd and CountTables calls route their worker through
 * AutoConnected. It opens and closes the connection around a call only while autoConnect is set,
 * so a caller who opens the connection first keeps it, and any transaction on it, across several
 * calls. Update and ExecuteNonQueryCmd also record in hasChanged whether they wrote anything.
 */
using System;
using System.Data;
using System.Net;

namespace QuizFaber_Database.DataAccess
{
    /// <summary>
    /// Base class of the data-access implementations: holds the shared connection, the pending
    /// transaction and their settings, and wraps each protected Do/do method in a public call.
    /// </summary>
    public abstract class IDataAccess : IDisposable
    {
        protected string connString;
        protected IDbConnection dataConnection;
        protected IDbTransaction dataTransaction;
        protected IsolationLevel levelOfIsolation = IsolationLevel.ReadCommitted;
        // While true, each public call opens the connection before its work and closes it after.
        protected bool autoConnect = true;
        /// <summary>
        /// This class only ever sets this flag with |=, so once true it stays true for the life of
        /// the instance.
        /// </summary>
        protected bool hasChanged;

        protected IDataAccess(string aConnString, bool useNamedParameters, WebProxy proxy)
        {
            // ConnectionFactory is abstract and is called from the base constructor, so the
            // derived override runs before the derived constructor body. It cannot rely on
            // anything that body assigns.
            this.dataConnection = this.ConnectionFactory(aConnString);
        }

        protected IDataAccess(string address, string serverName, string databaseName, string userName, string password, bool trustedConnection, bool useSSL, string certificateName,
            bool useNamedParameters, string provider, WebProxy proxy, int timeout)
        {
            this.dataConnection = this.ConnectionFactory(address, serverName, databaseName, userName, password, trustedConnection, useSSL, certificateName, timeout);
        }

        public bool HasChanged => this.hasChanged;

        protected abstract IDbConnection ConnectionFactory(string aConnString);

        protected abstract IDbConnection ConnectionFactory(string address, string serverName, string databaseName, string userName, string password, bool trustedConnection, bool useSSL,
            string certificateName, int timeout);

        protected abstract IDbTransaction TransactionFactory();

        protected abstract string GetConnectionString(string address, string serverName, string databaseName, string userName, string password, bool trustedConnection, bool useSSL, string certificateName, int timeout);

        public abstract void OpenConnection();

        public abstract void CloseConnection();

        public abstract void DestroyConnection();

        public abstract bool BeginTransaction();

        public abstract bool EndTransaction();

        public abstract bool AbortTransaction();

        public abstract bool ExistRows(string sqlQuery);

        public abstract long LastInsertID();

        protected abstract void DoSelect(DataTable dataTable, string order, string filter, params GenericSqlParameter[] parameters);

        protected abstract void DoSelectFromSP(DataTable dataTable, string storedProcName, params GenericSqlParameter[] parameters);

        protected abstract void DoUpdate(DataTable dataTable, DataRowState rowState);

        protected abstract int doExecuteNonQueryCmd(string cmd);

        protected abstract int doCountTables();

        public abstract void Dispose();

        protected void LogError(string message)
        {
            Console.Error.WriteLine(message);
        }

        public void Select(DataTable dataTable, string order = null, string filter = null, params GenericSqlParameter[] parameters)
        {
            // The lambda returns 0 only so that the void worker fits AutoConnected's Func<T>.
            this.AutoConnected(() => { this.DoSelect(dataTable, order, filter, parameters); return 0; });
        }

        public void SelectFromSP(DataTable dataTable, string storedProcName, params GenericSqlParameter[] parameters)
        {
            this.AutoConnected(() => { this.DoSelectFromSP(dataTable, storedProcName, parameters); return 0; });
        }

        public void Update(DataTable dataTable, DataRowState rowState)
        {
            this.AutoConnected(() => { this.DoUpdate(dataTable, rowState); return 0; });
            // DoUpdate sends a copy of the changes, so the table still shows whether it sent rows.
            this.hasChanged |= dataTable.GetChanges(rowState) != null;
        }

        public int ExecuteNonQueryCmd(string cmd)
        {
            var rows = this.AutoConnected(() => this.doExecuteNonQueryCmd(cmd));
            // A count of 0 or less leaves the flag unchanged, so an UPDATE matching no rows does
            // not mark the accessor as changed.
            this.hasChanged |= rows > 0;
            return rows;
        }

        public int CountTables()
        {
            // The method group converts directly to Func<int>, so the count passes through
            // unchanged.
            return this.AutoConnected(this.doCountTables);
        }

        private T AutoConnected<T>(Func<T> work)
        {
            // OpenConnection clears autoConnect, so the value is read before the work starts.
            var connect = this.autoConnect;
            if (connect)
            {
                this.OpenConnection();
            }

            // The finally block closes a connection opened here even when the work throws, and the
            // exception still reaches the caller.
            try
            {
                return work();
            }
            finally
            {
                if (connect)
                {
                    this.CloseConnection();
                }
            }
        }
    }
}
