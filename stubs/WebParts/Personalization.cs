// Stand-in for the framework's Web Parts personalization types that Mono's System.Web lacks:
// providers, their administration from web.config, and the blob state the provider stores.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.Configuration;
using System.Web.Hosting;

namespace System.Web.UI.WebControls.WebParts
{
    /// <summary>
    /// Only the three blob members are declared here, while the framework's PersonalizationProvider
    /// also has members such as ApplicationName, FindState, GetCountOfState, ResetState and
    /// ResetUserState.
    /// </summary>
    public abstract class PersonalizationProvider : ProviderBase
    {
        protected internal abstract void LoadPersonalizationBlobs(WebPartManager webPartManager, string path, string userName, ref byte[] sharedDataBlob, ref byte[] userDataBlob);

        protected internal abstract void SavePersonalizationBlob(WebPartManager webPartManager, string path, string userName, byte[] dataBlob);

        protected internal abstract void ResetPersonalizationBlob(WebPartManager webPartManager, string path, string userName);
    }

    /// <summary>
    /// Stands in for the SQL Server store: blobs are kept in memory per connection string name, per
    /// path and per user, seeded from the file the connection string names (lines of
    /// path TAB user TAB 0x-hex blob).
    /// </summary>
    public class SqlPersonalizationProvider : PersonalizationProvider
    {
        private static readonly Dictionary<string, Dictionary<string, byte[]>> _stores = new Dictionary<string, Dictionary<string, byte[]>>();
        private Dictionary<string, byte[]> _store;

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);
            string connectionStringName = config["connectionStringName"];
            config.Remove("connectionStringName");
            config.Remove("applicationName");
            if (config.Count > 0)
            {
                throw new ProviderException("Attribute not recognized: " + config.GetKey(0));
            }

            // The connection string is treated as a virtual file path, passed to MapPath and read
            // as seed data, unlike the framework's SqlPersonalizationProvider, which opens it as a
            // SQL Server connection.
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[connectionStringName ?? string.Empty];
            if (settings == null)
            {
                throw new ProviderException("Connection string not found: " + connectionStringName);
            }

            lock (_stores)
            {
                if (!_stores.TryGetValue(settings.Name, out _store))
                {
                    _stores[settings.Name] = _store = Seed(HostingEnvironment.MapPath(settings.ConnectionString));
                }
            }
        }

        private static Dictionary<string, byte[]> Seed(string file)
        {
            var store = new Dictionary<string, byte[]>();
            if (file == null || !File.Exists(file))
            {
                return store;
            }

            foreach (string line in File.ReadAllLines(file))
            {
                string[] columns = line.Split('\t');
                if (columns.Length == 3)
                {
                    string hex = columns[2].Substring(2);
                    byte[] blob = new byte[hex.Length / 2];
                    for (int i = 0; i < blob.Length; i++)
                    {
                        blob[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                    }
                    store[Key(columns[0], columns[1])] = blob;
                }
            }
            return store;
        }

        private static string Key(string path, string userName)
        {
            return path + "\t" + (userName ?? string.Empty);
        }

        protected internal override void LoadPersonalizationBlobs(WebPartManager webPartManager, string path, string userName, ref byte[] sharedDataBlob, ref byte[] userDataBlob)
        {
            lock (_store)
            {
                _store.TryGetValue(Key(path, null), out sharedDataBlob);
                if (!string.IsNullOrEmpty(userName))
                {
                    _store.TryGetValue(Key(path, userName), out userDataBlob);
                }
            }
        }

        /// <summary>
        /// Saved blobs stay only in this process's memory and are lost on restart, unlike the
        /// framework provider, which writes them to the database.
        /// </summary>
        protected internal override void SavePersonalizationBlob(WebPartManager webPartManager, string path, string userName, byte[] dataBlob)
        {
            lock (_store)
            {
                _store[Key(path, userName)] = dataBlob;
            }
        }

        protected internal override void ResetPersonalizationBlob(WebPartManager webPartManager, string path, string userName)
        {
            lock (_store)
            {
                _store.Remove(Key(path, userName));
            }
        }
    }

    public sealed class PersonalizationProviderCollection : ProviderCollection
    {
        public new PersonalizationProvider this[string name]
        {
            get { return (PersonalizationProvider)base[name]; }
        }
    }

    /// <summary>
    /// Reads the providers from web.config's system.web/webParts/personalization section.
    /// </summary>
    public static class PersonalizationAdministration
    {
        private static PersonalizationProviderCollection _providers;
        private static PersonalizationProvider _provider;

        public static PersonalizationProvider Provider
        {
            get
            {
                EnsureProviders();
                return _provider;
            }
        }

        public static PersonalizationProviderCollection Providers
        {
            get
            {
                EnsureProviders();
                return _providers;
            }
        }

        private static void EnsureProviders()
        {
            if (_providers != null)
            {
                return;
            }

            var section = (WebPartsSection)WebConfigurationManager.GetSection("system.web/webParts");
            var providers = new PersonalizationProviderCollection();
            foreach (ProviderSettings settings in section.Personalization.Providers)
            {
                var provider = (PersonalizationProvider)Activator.CreateInstance(Type.GetType(settings.Type, true), true);
                provider.Initialize(settings.Name, new NameValueCollection(settings.Parameters));
                providers.Add(provider);
            }
            _provider = providers[section.Personalization.DefaultProvider];
            _providers = providers;
        }
    }

    [Serializable]
    public sealed class PersonalizationEntry
    {
        public PersonalizationEntry(object value, PersonalizationScope scope, bool isSensitive)
        {
            Value = value;
            Scope = scope;
            IsSensitive = isSensitive;
        }

        public object Value { get; set; }

        public PersonalizationScope Scope { get; set; }

        public bool IsSensitive { get; set; }
    }

    [Serializable]
    public class PersonalizationDictionary : Hashtable
    {
        public PersonalizationDictionary()
        {
        }

        public PersonalizationDictionary(int initialSize) : base(initialSize)
        {
        }

        protected PersonalizationDictionary(Runtime.Serialization.SerializationInfo info, Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public PersonalizationEntry this[string key]
        {
            get { return (PersonalizationEntry)base[key]; }
            set { base[key] = value; }
        }
    }

    /// <summary>
    /// The personalization state of one page as a dictionary of control id to PersonalizationInfo,
    /// with the manager's own entry under WebPartManagerPersonalizationID.
    /// </summary>
    internal sealed class BlobPersonalizationState
    {
        internal static readonly string WebPartManagerPersonalizationID = "__wpm";

        [Serializable]
        internal sealed class PersonalizationInfo
        {
            public string _controlID;
            public Type _controlType;
            public object _controlVPath;
            public bool _isStatic;
            public IDictionary _properties;
            public PersonalizationDictionary _customProperties;
        }

        internal static IDictionary DeserializeData(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            return (IDictionary)new BinaryFormatter().Deserialize(new MemoryStream(data));
        }

        internal static byte[] SerializeData(IDictionary data)
        {
            if (data == null)
            {
                return null;
            }
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, data);
            return stream.ToArray();
        }
    }
}
