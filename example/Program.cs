/*
 * Creates a quiz table if it is missing, then opens one connection and transaction, adds three
 * rows, prints the last generated id and commits. It then reads back the rows scoring at least 5,
 * highest first, and prints how many tables the database holds.
 */
using Npgsql;
using System;
using System.Data;

namespace QuizFaber_Database.DataAccess.Example
{
    /// <summary>
    /// Writes a few rows in a transaction and reads them back from the PostgreSQL server at
    /// PG_ADDRESS (host:port), user and database postgres.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var address = Environment.GetEnvironmentVariable("PG_ADDRESS") ?? "127.0.0.1:5432";
            using var db = new PostgreSQLDataAcccess(address, null, "postgres", "postgres", "", false, false, null, false, null, null, 30);
            db.ExecuteNonQueryCmd("CREATE TABLE IF NOT EXISTS quiz (id serial PRIMARY KEY, title text, score int)");

            // Opening explicitly keeps one connection across Select, Update and LastInsertID, so
            // all three run inside the same transaction.
            db.OpenConnection();
            db.BeginTransaction();
            var quizzes = new DataTable("quiz");
            // Loading the table first gives it the id, title and score columns, so each
            // three-value Rows.Add below lines up with them.
            db.Select(quizzes);
            quizzes.Rows.Add(null, "Capitals", 7);
            quizzes.Rows.Add(null, "Rivers", 4);
            quizzes.Rows.Add(null, "Mountains", 9);
            db.Update(quizzes, DataRowState.Added);
            Console.WriteLine("Last inserted id: " + db.LastInsertID());
            db.EndTransaction();
            db.CloseConnection();

            var goodOnes = new DataTable("quiz");
            // With scores 7, 4 and 9, this returns Mountains (9) and then Capitals (7). Rows left
            // by earlier runs also appear.
            db.Select(goodOnes, "score DESC", "score >= @min", new GenericSqlParameter(new NpgsqlParameter("min", 5)));
            foreach (DataRow row in goodOnes.Rows)
            {
                Console.WriteLine("{0} {1} {2}", row["id"], row["title"], row["score"]);
            }

            Console.WriteLine("Tables: " + db.CountTables());
        }
    }
}
