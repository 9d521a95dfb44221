/*
 * Turns an object into JSON text. A DataContractJsonSerializer built for the runtime type writes
 * it to memory, and the bytes are read back as UTF-8; a null value throws.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WindowsPriderix.Services
{
    public static class JSONHelper
    {
        public static string Serialize(object value)
        {
            var serializer = new DataContractJsonSerializer(value.GetType());
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
