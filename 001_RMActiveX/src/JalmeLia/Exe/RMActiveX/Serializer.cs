using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Brivato.Erp.ActiveX
{
    public class Serializer
    {
        /// <summary>
        /// 反序列化BinaryFormatter写出的数据
        /// </summary>
        public T BinaryDeserialize<T>(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
