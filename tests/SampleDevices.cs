/*
 * Prepares the database shared by the Database test collection. It deletes the SQLite file named
 * by the connection string, then imports two devices built in memory by DeviceFile. DeviceFile
 * gzips each text and prefixes a header of byte offsets. Sql queries or changes the tables
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Encore.BL.DeviceDefinition.Parser;
using Encore.DI;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Encore.Tests
{
    /// <summary>
    /// xUnit creates one SampleDevices for all classes in this collection, so the import runs once
    /// and those tests share its data.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<SampleDevices>
    {
    }

    /// <summary>
    /// A fresh database with the sample device ZB300 and the test device ASV1 imported.
    /// </summary>
    public class SampleDevices
    {
        public SampleDevices()
        {
            // File.Delete does not throw when the file is absent, so a first run starts the same
            // way as a rerun.
            File.Delete(new SqliteConnectionStringBuilder(DIContext.ConnectionString).DataSource);
            Import(DeviceFile("ZB300", File.ReadAllText(Data("ZB300.xml")), File.ReadAllText(Data("ZBSerial.xml")), File.ReadAllText(Data("ZB300.Translation.xml"))));
            // ASV1 has no serial number validation, so its block is the gzip of an empty string.
            Import(DeviceFile("ASV1", File.ReadAllText(Data("ASV1.xml")), "", File.ReadAllText(Data("ASV1.Translation.xml"))));
        }

        public static string Data(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, name);
        }

        public static void Import(byte[] deviceFile)
        {
            new DeviceDefinitionImporter("tester", 1).ImportDevice(new StreamReader(new MemoryStream(deviceFile)));
        }

        /// <summary>
        /// A version 1 device file: the version, a header of byte offsets, then the gzipped
        /// definition, serial number validation and translation.
        /// </summary>
        public static byte[] DeviceFile(string deviceCode, string definition, string serialNumberValidation, string translation)
        {
            byte[][] blocks = new[] { definition, serialNumberValidation, translation }.Select(Gzip).ToArray();
            // The offsets depend on the header's own length, so the header is rebuilt until it
            // stops changing. With blocks of 20, 30 and 40 bytes: an empty header gives offset 3
            // and "ZB300,3,23,23,53,53,93" (22 characters). That gives offset 25 and a
            // 24-character header, then offset 27 at the same length. The next pass repeats it,
            // and the loop ends.
            string header = string.Empty;
            string previous;
            do
            {
                previous = header;
                // Offsets count from the file start, past the version and header lines. Characters
                // equal bytes while the header is ASCII.
                int offset = ("1\n" + previous + "\n").Length;
                List<int> offsets = new List<int>();
                foreach (byte[] block in blocks)
                {
                    offsets.Add(offset);
                    offsets.Add(offset += block.Length);
                }
                header = deviceCode + "," + string.Join(",", offsets);
            }
            while (header != previous);
            return Encoding.ASCII.GetBytes("1\n" + header + "\n").Concat(blocks.SelectMany(block => block)).ToArray();
        }

        private static byte[] Gzip(string text)
        {
            // Disposing GZipStream writes its final bytes and closes output, but ToArray still
            // works on a closed MemoryStream.
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Runs SQL on the database directly, with parameters @p0, @p1, ...; returns the first column of the first row.
        /// </summary>
        public static object Sql(string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection(DIContext.ConnectionString))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                for (int index = 0; index < values.Length; index++)
                {
                    // Values bind by position, so the first goes to @p0.
                    command.Parameters.AddWithValue("@p" + index, values[index]);
                }
                return command.ExecuteScalar();
            }
        }
    }
}
