/*
 * Encrypts strings with DES into uppercase hex, and decrypts that hex back into strings. Key and
 * VI are stored as eight ASCII bytes, normalised by GetRealKey, and fall back to a fixed
 * eight-character default when unset. Every overload leads to the three-argument form, which first
 * stores the given key and VI on the instance, so the shorter overloads reuse whatever was stored
 * last. The provider's defaults apply, which are CBC mode with PKCS7 padding. Decrypt records in
 * Succeed whether the final block was accepted and returns null when it was not.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.Data;
namespace Talravan.Security
{
    /// <summary>
    /// 定义：DES加密、解密
    /// </summary>
    public class DESSecret
    {

        #region DES变量
        /// <summary>
        /// Only Decrypt changes this, so it reflects the most recent decryption.
        /// </summary>
        private bool _Succeed = false;
        private byte[] _key = new byte[8];
        private byte[] _VI = new byte[8];
        public DESSecret()
        { }
        public DESSecret(string key)
        {
            Key = key;
        }
        public DESSecret(String key, String vi)
        {
            Key = key;
            VI = vi;
        }

        public bool Succeed
        {
            get
            {
                return _Succeed;
            }
        }
        public string Key
        {
            get
            {
                // Until a key is assigned, the buffer holds its initial bytes. The getter then
                // stores and returns the default, so Encrypt always gets eight characters for
                // des.Key.
                if (_key[0] == 0x00 && _key[1] == 0x00 && _key[2] == 0x00 && _key[3] == 0x00 && _key[4] == 0x00 && _key[5] == 0x00 && _key[6] == 0x00 && _key[7] == 0x00)
                {
                    _key = System.Text.Encoding.ASCII.GetBytes("CHANGEME");
                }
                return System.Text.Encoding.ASCII.GetString(_key);
            }
            set
            {

                // Encoding through ASCII turns any non-ASCII character of the normalised key into
                // '?'.
                _key = System.Text.Encoding.ASCII.GetBytes(GetRealKey(value));
            }

        }
        /// <summary>
        /// 规则化key的长度
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetRealKey(string key)
        {

            // Forces any key to exactly eight characters. Null or empty gives the default. A short
            // key is padded from the default and cut, so "abc" becomes "abcCHANG". A longer key
            // keeps its first and last characters plus six taken around the middle. For length 16,
            // i = 2 and j = 8, which picks positions 0, 2, 4, 6, 10, 12, 14 and 15.
            if (string.IsNullOrEmpty(key))
            {
                return "CHANGEME";

            }
            else
            {
                if (key.Length < 8)
                {
                    key += "CHANGEME";
                    key = key.Substring(0, 8);
                }
                else
                    if (key.Length > 8)
                    {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder("CHANGEME");
                        int i = key.Length / 8;
                        int j = key.Length / 2;
                        sb[0] = key[0];
                        sb[1] = key[j - (i * 3)];
                        sb[2] = key[j - (i * 2)];
                        sb[3] = key[j - (i)];
                        sb[4] = key[j + (i)];
                        sb[5] = key[j + (i * 2)];
                        sb[6] = key[j + (i * 3)];
                        sb[7] = key[key.Length - 1];
                        key = sb.ToString();
                    }

                return key;
            }
        }


        /// <summary>
        /// 获取或设置初始化向量值。
        /// </summary>
        public string VI
        {
            get
            {
                if (_VI[0] == 0x00 && _VI[1] == 0x00 && _VI[2] == 0x00 && _VI[3] == 0x00 && _VI[4] == 0x00 && _VI[5] == 0x00 && _VI[6] == 0x00 && _VI[7] == 0x00)
                {
                    _VI = System.Text.Encoding.ASCII.GetBytes("CHANGEME");
                }
                return System.Text.Encoding.Default.GetString(_VI);
            }
            set
            {
                // Uses the same eight-character normalisation as the key.
                _VI = System.Text.Encoding.ASCII.GetBytes(GetRealKey(value));
            }
        }
        #endregion

        #region DES加密/解密
        /// <summary>
        /// DES加密
        /// </summary>
        /// <param name="pToEncrypt">要加密的字符串</param>
        /// <returns>加密后的字符串</returns>
        public string Encrypt(string pToEncrypt)
        {
            return Encrypt(pToEncrypt, Key);
        }
        /// <summary>
        /// DES加密
        /// </summary>
        /// <param name="pToEncrypt">要加密的字符串</param>
        /// <param name="sKey">加密使用的Key</param>
        /// <returns>加密后的字符串</returns>
        public string Encrypt(string pToEncrypt, string sKey)
        {
            return Encrypt(pToEncrypt, sKey, VI);
        }

        /// <summary>
        /// DES加密
        /// </summary>
        /// <param name="pToEncrypt">要加密的字符串</param>
        /// <param name="sKey">加密使用的Key</param>
        /// <param name="vi">加密使用的VI</param>
        /// <returns>加密后的字符串</returns>
        public string Encrypt(string pToEncrypt, string sKey, string vi)
        {
            // Assigning here changes the stored Key and VI, which later calls without those
            // arguments will use.
            Key = sKey;
            VI = vi;
            StringBuilder ret = new StringBuilder();
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            {
                des.Key = System.Text.Encoding.ASCII.GetBytes(Key);
                des.IV = System.Text.Encoding.ASCII.GetBytes(VI);
                // The UTF-8 bytes are padded to the next multiple of 8. For example, 5 bytes give
                // 8 cipher bytes (16 hex characters), and 8 bytes give 16.
                byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(pToEncrypt);
                using (MemoryStream ms = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, des.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        cs.Write(inputByteArray, 0, inputByteArray.Length);
                        cs.FlushFinalBlock();
                        // Read after FlushFinalBlock, so the padded final block is included in the
                        // output.
                        foreach (byte b in ms.ToArray())
                        {
                            ret.AppendFormat("{0:X2}", b);
                        }
                    }
                }
            }
            return ret.ToString();

        }
        /// <summary>
        /// DES解密
        /// </summary>
        /// <param name="pToDecrypt">要解密的字符串</param>
        /// <returns>解密后的字符串</returns>
        public string Decrypt(string pToDecrypt)
        {
            return Decrypt(pToDecrypt, Key);
        }
        /// <summary>
        /// DES解密
        /// </summary>
        /// <param name="pToDecrypt">要解密的字符串</param>
        /// <param name="sKey">解密使用的Key</param>
        /// <returns>解密后的字符串</returns>
        public string Decrypt(string pToDecrypt, string sKey)
        {
            return Decrypt(pToDecrypt, sKey, VI);
        }
        /// <summary>
        /// DES解密
        /// </summary>
        /// <param name="pToDecrypt">要解密的字符串</param>
        /// <param name="sKey">解密使用的Key</param>
        /// <param name="vi">解密使用的VI</param>
        /// <returns>解密后的字符串</returns>
        public string Decrypt(string pToDecrypt, string sKey, string vi)
        {
            Key = sKey;
            VI = vi;
            String ret = null;
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            {
                des.Key = System.Text.Encoding.ASCII.GetBytes(Key);
                des.IV = System.Text.Encoding.ASCII.GetBytes(VI);
                // Each pair of hex digits becomes one byte, and an odd trailing digit is ignored.
                // A non-hex pair makes Convert.ToInt32 throw FormatException, which is not caught
                // here.
                byte[] inputByteArray = new byte[pToDecrypt.Length / 2];
                for (int x = 0; x < pToDecrypt.Length / 2; x++)
                {
                    int i = (System.Convert.ToInt32(pToDecrypt.Substring(x * 2, 2), 16));
                    inputByteArray[x] = (byte)i;
                }
                MemoryStream ms = new System.IO.MemoryStream();
                System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, des.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
                // Only the final flush, where the padding is checked, is inside the try. A wrong
                // key or VI usually fails there, leaving Succeed false and the result null.
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                try
                {
                    cs.FlushFinalBlock();
                    ret = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    _Succeed = true;
                }
                catch (Exception)
                {
                    _Succeed = false;
                }

            }
            return ret;

        }
        #endregion

    }
}
