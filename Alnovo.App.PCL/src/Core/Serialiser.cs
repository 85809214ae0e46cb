using System;
using Newtonsoft.Json;

namespace Alnovo.App.PCL.Core
{
    public static class Serialiser
    {

        /// <summary>
        /// Returns default(T) when it fails.
        /// </summary>
        public static T Deserialise<T>(string inp)
        {
            // Null or empty input returns default(T) without calling the parser.
            if (string.IsNullOrEmpty(inp)) return default(T);

            try
            {
                return JsonConvert.DeserializeObject<T>(inp);
            }
            catch (Exception e)
            {
                // Any parse failure also yields default(T), so callers see the same result for bad
                // JSON and empty input.
                return default(T);
            }

        }

        /// <summary>
        /// Returns string.Empty when obj is null.
        /// </summary>
        public static string Serialise<T>(T obj)
        {
            if (obj == null) return string.Empty;

            return JsonConvert.SerializeObject(obj);

        }
    }
}
