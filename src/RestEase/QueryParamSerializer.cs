/*
 * Turns a RestEase query parameter, whether a single value or a collection, into flat key/value
 * pairs by walking it with reflection. Serialize emits nothing for a null parameter. Otherwise it
 * flattens the value through GetPropertiesDeepRecursive and writes each leaf as an
 * invariant-culture string. A DateTime uses the format from the serializer info, or round-trip "o"
 * when none is given, and a null leaf becomes an empty string.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;

using RestEase;

namespace EvreTix.Core.Common.RestEase
{
    public class QueryParamSerializer : RequestQueryParamSerializer
    {
        public override IEnumerable<KeyValuePair<string, string>> SerializeQueryParam<T>(string name, T value, RequestQueryParamSerializerInfo info)
        {
            return Serialize(name, value, info);
        }

        public override IEnumerable<KeyValuePair<string, string>> SerializeQueryCollectionParam<T>(string name, IEnumerable<T> values, RequestQueryParamSerializerInfo info)
        {
            return Serialize(name, values, info);
        }

        private IEnumerable<KeyValuePair<string, string>> Serialize<T>(string name, T value, RequestQueryParamSerializerInfo info)
        {
            if (value == null)
            {
                yield break;
            }

            foreach (var item in GetPropertiesDeepRecursive(value, name))
            {
                if (item.Value == null)
                {
                    yield return new KeyValuePair<string, string>(item.Key, string.Empty);
                }
                else
                {
                    // Values are written in the invariant culture, whatever the thread's culture.
                    if (item.Value is DateTime date)
                        yield return new KeyValuePair<string, string>(item.Key, date.ToString(info.Format ?? "o", CultureInfo.InvariantCulture)); // Convert DateTime to ISO 8601 string
                    else
                        yield return new KeyValuePair<string, string>(item.Key, Convert.ToString(item.Value, CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// For a parameter named filter with value { Page = 2, Tags = ["a", "b"] } this gives
        /// Page=2, Tags[0]=a, Tags[1]=b. A top-level collection keeps its own name, as in ids[0],
        /// ids[1].
        /// </summary>
        private Dictionary<string, object> GetPropertiesDeepRecursive(object obj, string name, bool nested = false)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();

            if (obj == null)
            {
                dictionary.Add(name, null);
                return dictionary;
            }

            // Strings are caught here as leaves before the IEnumerable check below, which would
            // otherwise split them into characters. Value types, including structs and DateTime,
            // are never expanded into their properties.
            if (obj.GetType().IsValueType || obj is string)
            {
                dictionary.Add(name, obj);
                return dictionary;
            }

            if (obj is IEnumerable enumerable)
            {
                var index = 0;
                // Each merge rebuilds the dictionary with ToDictionary, which throws
                // ArgumentException if two paths produce the same key.
                foreach (var item in enumerable)
                    dictionary = dictionary.Concat(GetPropertiesDeepRecursive(item, $"{name}[{index++}]", true)).ToDictionary(e => e.Key, e => e.Value);

                return dictionary;
            }

            PropertyInfo[] props = obj.GetType().GetProperties();
            // The parameter's own properties get no prefix, so its name is dropped; a nested object's
            // or a collection item's properties are prefixed with its key and a dot, as in
            // Items[0].Id.
            string key = nested ? $"{name}." : string.Empty;
            foreach (var prop in props)
            {
                dictionary = dictionary.Concat(GetPropertiesDeepRecursive(prop.GetValue(obj, null), $"{key}{prop.Name}", true)).ToDictionary(e => e.Key, e => e.Value);
            }

            return dictionary;
        }
    }
}
