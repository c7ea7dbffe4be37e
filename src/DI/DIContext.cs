using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace Encore.DI
{
    /// <summary>
    /// Creates the objects that the business layer asks for by name. Names map to types in
    /// Encore.Settings.xml beside the library, which also holds the database connection string.
    /// A plain lookup gives one shared instance per name; a lookup with arguments builds a new
    /// instance with them.
    /// </summary>
    public static class DIContext
    {
        private const string SettingsFileName = "Encore.Settings.xml";

        private static readonly object s_lock = new object();
        private static readonly Dictionary<string, object> s_instances = new Dictionary<string, object>();
        private static readonly Dictionary<string, Type> s_types;

        static DIContext()
        {
            string directory = Path.GetDirectoryName(typeof(DIContext).Assembly.Location);
            XElement settings = XElement.Load(Path.Combine(directory, SettingsFileName));

            s_types = settings.Element("Objects").Elements("Object").ToDictionary(
                element => element.Attribute("Name").Value,
                element => Type.GetType(element.Attribute("Type").Value, true));

            // A relative database path is taken from the library's folder.
            SqliteConnectionStringBuilder connection = new SqliteConnectionStringBuilder(settings.Element("ConnectionString").Value);
            connection.DataSource = Path.Combine(directory, connection.DataSource);
            ConnectionString = connection.ToString();
        }

        public static string ConnectionString { get; }

        public static object GetObject(string name)
        {
            lock (s_lock)
            {
                object instance;
                if (!s_instances.TryGetValue(name, out instance))
                {
                    instance = Activator.CreateInstance(GetType(name));
                    s_instances.Add(name, instance);
                }
                return instance;
            }
        }

        public static object GetObject(string name, params object[] args)
        {
            return Activator.CreateInstance(GetType(name), args);
        }

        private static Type GetType(string name)
        {
            Type type;
            if (!s_types.TryGetValue(name, out type))
            {
                throw new ArgumentException(string.Format("No object named {0} in {1}.", name, SettingsFileName), "name");
            }
            return type;
        }
    }
}
