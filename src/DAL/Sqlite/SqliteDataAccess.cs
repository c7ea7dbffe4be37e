using System;
using System.Collections.Generic;
using Encore.DI;
using Microsoft.Data.Sqlite;

namespace Encore.DAL.Sqlite
{
    /// <summary>
    /// Runs the data access classes' commands through the shared DALTransaction, so that they
    /// take part in its open transaction. Values are always passed as parameters.
    /// </summary>
    public abstract class SqliteDataAccess
    {
        private readonly SqliteDALTransaction _dalTransaction = (SqliteDALTransaction)DIContext.GetObject("DALTransaction");

        protected void Execute(string sql, params (string, object)[] parameters)
        {
            _dalTransaction.Execute(sql, parameters);
        }

        /// <summary>
        /// The first column of the first row, or an empty string when there is no row.
        /// </summary>
        protected string ReadString(string sql, params (string, object)[] parameters)
        {
            using (SqliteCommand command = _dalTransaction.CreateCommand(sql, parameters))
            {
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        protected int ReadInt(string sql, params (string, object)[] parameters)
        {
            using (SqliteCommand command = _dalTransaction.CreateCommand(sql, parameters))
            {
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        protected List<T> ReadRows<T>(string sql, Func<SqliteDataReader, T> readRow, params (string, object)[] parameters)
        {
            List<T> rows = new List<T>();
            using (SqliteCommand command = _dalTransaction.CreateCommand(sql, parameters))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(readRow(reader));
                }
            }
            return rows;
        }
    }
}
