/*
 * Integration tests for PostgreSQLDataAcccess against a live server. Each test builds its own
 * tables with DROP/CREATE through ExecuteNonQueryCmd and then checks one behavior: connection and
 * transaction rules, filtered and ordered selects, stored-procedure output, row-state updates,
 * affected-row counts, table counting, row existence and the last serial id. Several tests set up
 * the table with a separate instance, so the HasChanged of the instance under test reflects only
 * its own calls.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace QuizFaber_Database.DataAccess.Tests
{
    /// <summary>
    /// Runs each job against the PostgreSQL server at PG_ADDRESS (host:port), user and database
    /// postgres; start one with tools/with-postgres.
    /// </summary>
    public class PostgreSQLDataAcccessTests
    {
        private static readonly string Address = Environment.GetEnvironmentVariable("PG_ADDRESS") ?? "127.0.0.1:5432";

        private static PostgreSQLDataAcccess Connect()
        {
            // Exercises the connection-string constructor, while ConnectFromParts exercises the
            // constructor that builds the string from parts.
            return new PostgreSQLDataAcccess("Host=" + Address + ";Username=postgres;Database=postgres", false, null);
        }

        private static PostgreSQLDataAcccess ConnectFromParts(bool useSSL, int timeout)
        {
            return new PostgreSQLDataAcccess(Address, "unused", "postgres", "postgres", "", false, useSSL, null, false, null, null, timeout);
        }

        private static int[] Ids(DataTable table)
        {
            // The id columns are declared int, so each value comes back as Int32 and the cast
            // holds.
            return table.Rows.Cast<DataRow>().Select(row => (int)row["id"]).ToArray();
        }

        [Fact]
        public void OpenCloseAndDestroyConnection()
        {
            var db = Connect();
            db.OpenConnection();
            Assert.True(db.BeginTransaction());
            Assert.True(db.AbortTransaction());
            db.CloseConnection();
            // Once the connection is closed, no transaction can start.
            Assert.False(db.BeginTransaction());

            // After DestroyConnection the same instance can still open and close a connection.
            db.DestroyConnection();
            db.OpenConnection();
            db.CloseConnection();
            Assert.False(db.BeginTransaction());
        }

        [Fact]
        public void ConnectFromPartsWithTimeoutAndSSL()
        {
            var db = ConnectFromParts(false, 1);
            Assert.True(db.ExistRows("SELECT 1"));
            // The test expects 1, the single inserted row. The DROP and CREATE statements add
            // nothing to the count.
            Assert.Equal(1, db.ExecuteNonQueryCmd("DROP TABLE IF EXISTS parts; CREATE TABLE parts (id int); INSERT INTO parts VALUES (1)"));
            // The timeout also bounds each command.
            Assert.ThrowsAny<NpgsqlException>(() => db.ExecuteNonQueryCmd("SELECT pg_sleep(3)"));

            Assert.ThrowsAny<NpgsqlException>(() => ConnectFromParts(true, 0).OpenConnection());
        }

        [Fact]
        public void TransactionsCommitAndRollBack()
        {
            var db = Connect();
            db.ExecuteNonQueryCmd("DROP TABLE IF EXISTS tx; CREATE TABLE tx (id int)");
            // No explicit OpenConnection has happened yet, so BeginTransaction reports false.
            Assert.False(db.BeginTransaction());

            db.OpenConnection();
            // With nothing pending, both commit and rollback report false. A second
            // BeginTransaction while one is pending also reports false.
            Assert.False(db.EndTransaction());
            Assert.False(db.AbortTransaction());
            Assert.True(db.BeginTransaction());
            Assert.False(db.BeginTransaction());
            db.ExecuteNonQueryCmd("INSERT INTO tx VALUES (1)");
            // The row inserted inside the pending transaction is not visible to ExistRows until
            // EndTransaction commits it.
            Assert.False(db.ExistRows("SELECT * FROM tx"));
            Assert.True(db.EndTransaction());
            Assert.True(db.ExistRows("SELECT * FROM tx WHERE id = 1"));

            Assert.True(db.BeginTransaction());
            db.ExecuteNonQueryCmd("INSERT INTO tx VALUES (2)");
            Assert.True(db.AbortTransaction());
            // AbortTransaction rolled back the insert of id 2, while id 1 stays committed.
            Assert.False(db.ExistRows("SELECT * FROM tx WHERE id = 2"));
            db.CloseConnection();
        }

        [Fact]
        public void SelectFiltersAndOrders()
        {
            var db = Connect();
            db.ExecuteNonQueryCmd("DROP TABLE IF EXISTS sel; CREATE TABLE sel (id int); INSERT INTO sel VALUES (2), (1), (3)");
            var table = new DataTable("sel");
            // The filter names the parameter as @min. Rows 2, 1 and 3 with min 2 leave 3 and 2 in
            // descending order.
            db.Select(table, "id DESC", "id >= @min", new GenericSqlParameter(new NpgsqlParameter("min", 2)));
            Assert.Equal(new[] { 3, 2 }, Ids(table));
        }

        [Fact]
        public void SelectFromSPReturnsTheOutParameterRow()
        {
            var db = Connect();
            db.ExecuteNonQueryCmd("CREATE OR REPLACE PROCEDURE doubled(x int, OUT y int) LANGUAGE plpgsql AS $$ BEGIN y := x * 2; END $$");
            var table = new DataTable("doubled");
            db.SelectFromSP(table, "doubled",
                new GenericSqlParameter(new NpgsqlParameter("x", 21)),
                new GenericSqlParameter(new NpgsqlParameter("y", NpgsqlDbType.Integer) { Direction = ParameterDirection.Output }));
            // The procedure doubles x, so 21 comes back as a single row whose y column holds 42.
            Assert.Equal(42, (int)Assert.Single(table.Rows.Cast<DataRow>())["y"]);
        }

        [Fact]
        public void UpdateWritesEachRowState()
        {
            // The setup runs on another instance, so HasChanged on db starts false.
            Connect().ExecuteNonQueryCmd("DROP TABLE IF EXISTS upd; CREATE TABLE upd (id int PRIMARY KEY, name text); INSERT INTO upd VALUES (1, 'a'), (2, 'b')");
            var db = Connect();
            var table = new DataTable("upd");
            db.Select(table, "id");
            // Gives the table one row in each state: row 1 modified, row 2 deleted and row 3
            // added.
            table.Rows[0]["name"] = "z";
            table.Rows[1].Delete();
            table.Rows.Add(3, "c");

            db.Update(table, DataRowState.Added);
            Assert.True(db.HasChanged);
            // Updating with Added writes only the new row, so id 1 still holds 'a' until the
            // Modified pass.
            Assert.True(db.ExistRows("SELECT * FROM upd WHERE id = 1 AND name = 'a'"));
            db.Update(table, DataRowState.Modified);
            db.Update(table, DataRowState.Deleted);

            var result = new DataTable("upd");
            db.Select(result, "id");
            // Id 2 was deleted and id 3 added, leaving 1 and 3, and id 1 now carries the modified
            // name.
            Assert.Equal(new[] { 1, 3 }, Ids(result));
            Assert.Equal("z", result.Rows[0]["name"]);
        }

        [Fact]
        public void ExecuteNonQueryCmdReturnsRowsAffected()
        {
            Connect().ExecuteNonQueryCmd("DROP TABLE IF EXISTS nq; CREATE TABLE nq (id int); INSERT INTO nq VALUES (1), (2), (3)");
            var db = Connect();
            // No row has id above 5, so the count is 0 and HasChanged stays false. Ids 2 and 3
            // then match id > 1, giving 2 and setting it.
            Assert.Equal(0, db.ExecuteNonQueryCmd("UPDATE nq SET id = 0 WHERE id > 5"));
            Assert.False(db.HasChanged);
            Assert.Equal(2, db.ExecuteNonQueryCmd("UPDATE nq SET id = 0 WHERE id > 1"));
            Assert.True(db.HasChanged);
        }

        [Fact]
        public void CountTablesSkipsViews()
        {
            var db = Connect();
            db.ExecuteNonQueryCmd("DROP VIEW IF EXISTS counted_view; DROP TABLE IF EXISTS counted");
            var before = db.CountTables();
            db.ExecuteNonQueryCmd("CREATE TABLE counted (id int); CREATE VIEW counted_view AS SELECT * FROM counted");
            // Both a table and a view are created, but the count rises by only 1, so views are not
            // counted.
            Assert.Equal(before + 1, db.CountTables());
        }

        [Fact]
        public void ExistRowsIsFalseWithoutRowsOrOnError()
        {
            var db = Connect();
            Assert.True(db.ExistRows("SELECT 1"));
            Assert.False(db.ExistRows("SELECT 1 WHERE false"));
            // A query on a missing table yields false instead of an exception.
            Assert.False(db.ExistRows("SELECT * FROM no_such_table"));
        }

        [Fact]
        public void LastInsertIDAfterSerialInsert()
        {
            var db = Connect();
            db.ExecuteNonQueryCmd("DROP TABLE IF EXISTS li; CREATE TABLE li (id serial PRIMARY KEY, name text); INSERT INTO li (name) VALUES ('a'), ('b')");
            db.OpenConnection();
            db.ExecuteNonQueryCmd("INSERT INTO li (name) VALUES ('c')");
            // The setup inserts ids 1 and 2, so the next serial value is 3, read on the same open
            // connection right after the insert.
            Assert.Equal(3L, db.LastInsertID());
            db.CloseConnection();
        }
    }
}
