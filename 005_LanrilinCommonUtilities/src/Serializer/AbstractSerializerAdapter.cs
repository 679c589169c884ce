/*
 * Base for serializers that produce text. Subclasses supply the string conversion, and the byte
 * helpers wrap it with UTF-8 encoding.
 */
using System.Text;

namespace Lanrilin.Common.Utilities.Serializer
{
    public abstract class AbstractSerializerAdapter
    {
        public abstract string Serialize<T>(T o);
        public abstract T Deserialize<T>(string json);

        public byte[] SerializeBytes(object value) => Encoding.UTF8.GetBytes(this.Serialize(value));
        public T DeserializeBytes<T>(byte[] bytes) => this.Deserialize<T>(Encoding.UTF8.GetString(bytes));
        /// <summary>
        /// This overload only decodes the bytes to text and does no deserialization.
        /// </summary>
        public string DeserializeBytes(byte[] bytes) => Encoding.UTF8.GetString(bytes);
    }
}
