/*
 * Rebuilds a DataSet from BinaryFormatter output by decoding it as an NRBF class record and
 * loading only its XmlSchema and XmlDiffGram strings into a new T.
 */
using System.Data;
using System.Formats.Nrbf;
using System.IO;

namespace Brivato.Erp.ActiveX
{
    public class Serializer
    {
        /// <summary>
        /// 读出BinaryFormatter写出的DataSet: 只取其中的XML架构和DiffGram,不按数据里的类型建对象
        /// </summary>
        public T BinaryDeserialize<T>(byte[] data) where T : DataSet, new()
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                ClassRecord record = NrbfDecoder.DecodeClassRecord(stream);
                T dataSet = new T();
                // Schema first: DiffGram mode loads rows into existing tables and does not infer
                // them.
                dataSet.ReadXmlSchema(new StringReader(record.GetString("XmlSchema")));
                dataSet.ReadXml(new StringReader(record.GetString("XmlDiffGram")), XmlReadMode.DiffGram);
                return dataSet;
            }
        }
    }
}
