using System.IO;
using SelvaTor.Core.Serialization;

namespace SelvaTor.Core.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// A copy of the whole data-contract graph of <paramref name="source"/> (made by writing and
        /// reading it back), sharing nothing with it.
        /// </summary>
        public static T DeepClone<T>(this T source)
        {
            if (source == null) return default(T);
            var serializer = new XmlBinarySerializer();
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, source);
                stream.Position = 0;
                return serializer.Deserialize<T>(stream);
            }
        }
    }
}
