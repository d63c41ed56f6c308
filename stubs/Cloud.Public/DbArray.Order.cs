// More of the stand-in for the outside framework's DbArray (see DbArray.cs): the values of one
// column as an array of a given type.
using System;
using System.Globalization;
using System.Linq;

namespace Cloud.Public
{
    public partial class DbArray
    {
        public T[] AsArray<T>(string key)
        {
            return this.Select(r => (T)Convert.ChangeType(r.GetValue(key) ?? (typeof(T) == typeof(string) ? (object)"" : default(T)), typeof(T), CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
