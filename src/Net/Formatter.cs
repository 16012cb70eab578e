/*
 * Converts objects to and from byte arrays with BinaryFormatter, so bytes made by one method can
 * be restored by the other. Null passes through both methods as null.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Talravan.Net
{
    public class Formatter
    {

        /// <summary>
        /// 序列化对象
        /// </summary>
        /// <param name="pObj">序列化的对象</param>
        /// <returns>返回对象的各个字节的buff</returns>
        public static byte[] BinarySerializeObject(object pObj)
        {
            if (pObj == null)
            {
                return null;
            }
            MemoryStream ms = new MemoryStream();
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new BinaryFormatter();
            // BinaryFormatter throws if the object's type, or any type it holds, is not marked
            // serializable.
            bf.Serialize(ms, pObj);
            // Writing leaves the position at the end, so the stream is rewound first; otherwise
            // Read would copy nothing.
            ms.Position = 0;
            byte[] objBytes = new byte[ms.Length];
            ms.Read(objBytes, 0, objBytes.Length);
            ms.Close();
            return objBytes;
        }

        /// <summary>
        /// 对象反序列化
        /// </summary>
        /// <param name="pBytes">对象的各个字节的buff</param>
        /// <returns></returns>
        public static object BinaryDeserializeObject(byte[] pBytes)
        {
            object newobj = null;
            if (pBytes != null)
            {
                MemoryStream ms = new MemoryStream(pBytes);
                ms.Position = 0;
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new BinaryFormatter();
                // The result is untyped, so callers cast it back to the type that was serialized.
                newobj = bf.Deserialize(ms);
                ms.Close();
            }
            return newobj;
        }
    }
}
