/*
 * Holds one lazily opened SQLite connection and at most one open transaction for all data access
 * classes. Those classes build their commands through CreateCommand, so they join the transaction
 * whenever one is open. On the connection's first use, if the database file was absent, the schema
 * script runs and the reference tables are seeded inside one transaction, which is rolled back and
 * the error rethrown on failure. Commit and rollback both dispose the transaction and clear it, so
 * later commands run outside any transaction until BeginTransaction is called again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Encore.BL.DeviceDefinition.Parser;
using Encore.DI;
using Encore.Encryption;
using Encore.SqlServer.Contract;
using Microsoft.Data.Sqlite;

namespace Encore.DAL.Sqlite
{
    /// <summary>
    /// The one connection to the SQLite database that stands in for the product's SQL Server
    /// database, and the transaction open on it. A database file that does not exist yet is
    /// created from Encore.sql and filled with the reference documents that ship with the library.
    /// </summary>
    public class SqliteDALTransaction : IDALTransaction
    {
        private SqliteConnection _connection;
        private SqliteTransaction _transaction;

        public void BeginTransaction()
        {
            // The connection is opened first if needed, so on a new database this transaction
            // begins only after creation has committed.
            _transaction = Connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            // BeginTransaction must have run first, since _transaction is null otherwise.
            _transaction.Commit();
            EndTransaction();
        }

        public void RollbackTransaction()
        {
            _transaction.Rollback();
            EndTransaction();
        }

        /// <summary>
        /// A command on the connection, inside the open transaction if there is one.
        /// </summary>
        internal SqliteCommand CreateCommand(string sql, params (string Name, object Value)[] parameters)
        {
            SqliteCommand command = Connection.CreateCommand();
            // This is null when no transaction is open, and the command then runs on its own.
            command.Transaction = _transaction;
            command.CommandText = sql;
            foreach ((string name, object value) in parameters)
            {
                // Nulls are bound as DBNull so they reach the database as SQL NULL.
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }

        private void EndTransaction()
        {
            _transaction.Dispose();
            _transaction = null;
        }

        private SqliteConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    string file = new SqliteConnectionStringBuilder(DIContext.ConnectionString).DataSource;
                    // Existence is checked before Open because opening the connection creates a
                    // missing file.
                    bool exists = File.Exists(file);
                    // The field is assigned before CreateDatabase runs because its
                    // BeginTransaction and Execute calls read Connection again and would otherwise
                    // re-enter this branch.
                    _connection = new SqliteConnection(DIContext.ConnectionString);
                    _connection.Open();
                    if (!exists)
                    {
                        CreateDatabase();
                    }
                }
                return _connection;
            }
        }

        private void CreateDatabase()
        {
            BeginTransaction();
            try
            {
                // The script can hold several statements and runs as one command.
                Execute(ReadDocument("Encore.sql"));

                foreach (string schemaName in new[] { "Prescription", "Encoding", "Translation", "SerialNumberValidator" })
                {
                    Execute("INSERT INTO XmlSchema (Name, Definition) VALUES (@name, @definition)",
                           ("@name", schemaName), ("@definition", Encrypt(ReadDocument(schemaName + ".xsd"))));
                }

                Execute("INSERT INTO PrescriptionTranslation (TranslationID, Definition, UpdatedBy) VALUES (1, @definition, 'setup')",
                       ("@definition", Encrypt(ReadDocument("Translations.xml"))));

                foreach (XElement encoding in XElement.Parse(ReadDocument("Encodings.xml")).Elements("Encoding"))
                {
                    Execute("INSERT INTO EncodingDefinition (TransportType, MajorVersion, MinorVersion, Definition) VALUES (@transportType, @major, @minor, @definition)",
                           ("@transportType", (string)encoding.Attribute("TransportType")), ("@major", (string)encoding.Attribute("MajorVersion")),
                           ("@minor", (string)encoding.Attribute("MinorVersion")), ("@definition", Encrypt(new XElement("Encodings", encoding).ToString())));
                }

                foreach (XElement group in XElement.Parse(ReadDocument("SupportedGroups.xml")).Elements("Group"))
                {
                    Execute("INSERT INTO SupportedGroup (Name) VALUES (@name)", ("@name", group.Value));
                }

                CommitTransaction();
            }
            catch (System.Exception)
            {
                RollbackTransaction();
                throw;
            }
        }

        internal void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (SqliteCommand command = CreateCommand(sql, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        private static string ReadDocument(string name)
        {
            // Resources are looked up by exact name; a missing one gives a null stream, and the
            // StreamReader constructor then throws.
            using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(name)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Encrypts a document as the device importer encrypts device definitions.
        /// </summary>
        private static string Encrypt(string document)
        {
            Encryptor encryptor = new Encryptor(EncryptionAlgorithm.Aes);
            encryptor.IV = DeviceDefinitionParser.s_IV;
            // Text is encrypted as UTF-8 bytes and stored as Base64 so it fits a text column.
            return Convert.ToBase64String(encryptor.Encrypt(Encoding.UTF8.GetBytes(document), DeviceDefinitionParser.s_key));
        }
    }
}
