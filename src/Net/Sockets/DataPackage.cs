/*
 * Splits a byte payload into framed packets and parses frames back into packets. Each frame has a
 * 52-byte header: an int.MaxValue marker at offset 0, the packet count at 4, a 36-byte ASCII group
 * name at 8, the index at 44 and the data length at 48. The data follows the header.
 * GetDataPackages cuts a payload into packets that share a fresh GUID group name, and GetBytes
 * serialises one packet or a list. IsPackage and GetDataPackage let a receiver recognise and
 * decode a frame. Integers use BitConverter's native byte order, so sender and receiver must share
 * endianness.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Talravan.Net.Sockets
{
    /// <summary>
    /// 数据包
    /// </summary>
    public class DataPackage
    {
        private string _DataGroupName = null;
        /// <summary>
        /// Defaults to 1, so a hand-built packet with index 0 counts as a complete one-packet group
        /// for the receiver.
        /// </summary>
        private int _DataCount=1;
        /// <summary>
        /// 此数据包在一次数据发送中的组名
        /// </summary>
        public string DataGroupName
        {
            get {
                return _DataGroupName;
            }
            set {
                _DataGroupName=value;
            }
        }

        private byte[] _Data = null;
        /// <summary>
        /// 数据包的数据
        /// </summary>
        public byte[] Data
        {
            get {
                return _Data;
            }
            set {
                _Data=value;
            }
        }

        /// <summary>
        /// 在一次数据发送中，数据被拆分的数据包数量
        /// </summary>
        public int DataCount
        {
            get {
                return _DataCount;
            }
            set {
                _DataCount=value;
            }
        }
        private int _DataIndex;
        /// <summary>
        /// 此数据包在一次数据发送中，数据包的顺序
        /// </summary>
        public int DataIndex
        {
            get {
                return _DataIndex;
            }
            set {
                _DataIndex=value;
            }
        }


        /// <summary>
        /// Holds this packet's data length, not the frame size. The receiver reads it at offset 48
        /// to know how many bytes follow the header.
        /// </summary>
        private int _PackageSize;
        /// <summary>
        /// 字符流大小
        /// </summary>
        public int PackageSize
        {
            get {
                return _PackageSize;
            }
            set {
                _PackageSize=value;
            }
        }

        /// <summary>
        /// 通过字符流得到数据包
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static DataPackage GetDataPackage(byte[] bytes)
        {
            // Anything shorter than the 52-byte header yields null. The marker at offset 0 is not
            // checked here; IsPackage does that.
            if(bytes==null||bytes.Length<52)
            {
                return null;
            }
            DataPackage dp = new DataPackage();
            dp._DataCount=BitConverter.ToInt32(bytes,4);
            // Exactly 36 ASCII bytes are read, which is the length of a GUID string in its default
            // format.
            dp._DataGroupName=System.Text.Encoding.ASCII.GetString(bytes,8,36);
            dp._DataIndex = BitConverter.ToInt32(bytes, 44);
            dp._PackageSize = BitConverter.ToInt32(bytes, 48);
            // Every byte after the header becomes data; the length stored at offset 48 is not
            // compared with it.
            dp._Data = new byte[bytes.Length - 52];
            for (int i = 0; i < bytes.Length - 52; i++)
            {
                dp._Data[i] = bytes[52 + i];
            }
            return dp;
        }
        /// <summary>
        /// 通过字符流得到数据包组
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static IList<DataPackage> GetDataPackages(byte[] bytes, int PackageSize)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            IList<DataPackage> dps = new List<DataPackage>();
            // Each frame carries PackageSize - 52 data bytes. For example, PackageSize 1024 gives
            // 972, so 2000 bytes need 2000/972 = 2 packets plus 1 for the remainder. That makes 3
            // packets of 972, 972 and 56 bytes.
            int toDataSize = PackageSize - 52;
            int count = bytes.Length / toDataSize;
            if (bytes.Length % toDataSize > 0)
            {
                count++;
            }
            // One GUID names the whole group, which is how the receiver regroups the packets.
            string dpname = System.Guid.NewGuid().ToString();
            for (int i = 0; i < count; i++)
            {
                DataPackage pack = new DataPackage();
                pack._DataCount = count;
                pack._DataGroupName = dpname;
                pack._DataIndex = i;
                int tempDataSize = toDataSize;
                if (i + 1 < count)
                {
                    tempDataSize = toDataSize;
                }
                else
                {
                    // The last packet takes whatever remains, so its data and PackageSize can be
                    // smaller than the others.
                    tempDataSize = bytes.Length - i * toDataSize;
                }
                pack._Data = new byte[tempDataSize];
                pack._PackageSize = tempDataSize;
                for (int j = 0; j < tempDataSize; j++)
                {
                    if (i * toDataSize + j >= bytes.Length)
                    {
                        break;
                    }
                    pack._Data[j] = bytes[i * toDataSize + j];
                }
                dps.Add(pack);
            }
            return dps;
        }
        /// <summary>
        /// 返回对象的字符流
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes(int PackageSize)
        {
            return GetBytes(this, PackageSize);
        }
        /// <summary>
        /// 返回包组的字符流
        /// </summary>
        /// <param name="datapackages"></param>
        /// <returns></returns>
        public static byte[] GetBytes(IList<DataPackage> datapackages, int PackageSize)
        {
            if (datapackages == null)
            {
                return null;
            }
            else
            {
                if (datapackages.Count <= 1)
                {
                    return GetBytes(datapackages[0], PackageSize);
                }
                else
                {
                    int icount = datapackages.Count;
                    byte[] lastbytes = GetBytes(datapackages[icount - 1], PackageSize);
                    // Every frame except the last is placed at a fixed stride of PackageSize. This
                    // assumes each of them serialises to exactly PackageSize bytes, which holds
                    // for packets made by GetDataPackages with the same size (972 data plus 52
                    // header = 1024).
                    byte[] bytes = new byte[PackageSize * (icount - 1) + lastbytes.Length];
                    // The last frame can be shorter, so it decides the array length and is copied
                    // after the full-size ones.
                    lastbytes.CopyTo(bytes, PackageSize * (icount - 1));
                    for (int i = 0; i < icount - 1; i++)
                    {
                        GetBytes(datapackages[i], PackageSize).CopyTo(bytes, PackageSize * (i));
                    }
                    return bytes;

                }
            }
        }

        /// <summary>
        /// 判断字符流是否为数据包
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static bool IsPackage(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4)
            {
                return false;
            }
            else
            {
                // A frame is recognised only by the int.MaxValue marker in its first four bytes.
                // Plain data that happens to start with those bytes is also taken as a frame.
                if (BitConverter.ToInt32(bytes, 0) == int.MaxValue)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// 返回数据包的字符流
        /// </summary>
        /// <param name="dp"></param>
        /// <returns></returns>
        public static byte[] GetBytes(DataPackage dp, int PackageSize)
        {
            if (dp == null)
            {
                return null;
            }
            else
            {
                // The header and data are laid out in one array. Encoding.ASCII.GetBytes needs a
                // non-null group name; a GUID string fills exactly the 36 bytes before the index
                // at offset 44.
                byte[]bytes = new byte[52 + dp._Data.Length];
                BitConverter.GetBytes(int.MaxValue).CopyTo(bytes, 0);
                BitConverter.GetBytes(dp._DataCount).CopyTo(bytes, 4);
                System.Text.Encoding.ASCII.GetBytes(dp._DataGroupName).CopyTo(bytes, 8);
                BitConverter.GetBytes(dp._DataIndex).CopyTo(bytes, 44);
                BitConverter.GetBytes(dp._PackageSize).CopyTo(bytes, 48);
                dp.Data.CopyTo(bytes, 52);
                return bytes;
            }
        }
    }

}
