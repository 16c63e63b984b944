/*
 * Carries one key and value tagged with a plugin type; the constructors set only the type, or the
 * type with the key and value, and leave the rest null.
 */
namespace IntellimAccess.Api.Contracts
{
    public class PersistenceFormData
    {
        public PersistenceFormData()
        {

        }

        public PersistenceFormData(string pluginType)
        {
            PluginType = pluginType;
        }

        public PersistenceFormData(string pluginType, string key, string value)
        {
            PluginType = pluginType;
            Key = key;
            Value = value;
        }

        public string PluginType { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
