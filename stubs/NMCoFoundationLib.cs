// Stand-in for the native connector's foundation type library (NMCoFoundationLib): the string
// enumerator and the dictionaries that the connector and the device layer pass to each other.
namespace NMCoFoundationLib
{
    using System.Collections.Generic;

    public interface INMCFStringEnumerator
    {
        bool MoveNext();

        string GetCurrent();
    }

    public interface INMCFStringStringDictionary
    {
        /// <summary>
        /// Returns the value of the key, or null where it is missing.
        /// </summary>
        string GetValue(string key);
    }

    /// <summary>
    /// A dictionary of metadata values that the device layer fills and hands to a device.
    /// </summary>
    public class NMCFStringVariantDictionaryClass
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal IDictionary<string, object> Values
        {
            get { return this.values; }
        }

        public void SetValue(string key, object value)
        {
            this.values[key] = value;
        }
    }
}
