using System.Data.Common;

namespace QuizFaber_Database.DataAccess
{
    /// <summary>
    /// Holds one ready provider parameter (an NpgsqlParameter for PostgreSQLDataAcccess) that the
    /// data-access classes add to their commands as is.
    /// </summary>
    public class GenericSqlParameter
    {
        public GenericSqlParameter(DbParameter sqlParameter)
        {
            this.SqlParameter = sqlParameter;
        }

        public DbParameter SqlParameter { get; }
    }
}
