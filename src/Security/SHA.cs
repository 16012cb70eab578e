/*
 * Hashes a string with MD5 or SHA-1 through
 * FormsAuthentication.HashPasswordForStoringInConfigFile, which returns the digest as a
 * hexadecimal string.
 */
using System.Web.Security;
using System.Security.Cryptography;

namespace Talravan.Security
{
    public class HashPassWord
    {
        /// <summary>
        /// MD5加密
        /// </summary>
        /// <param name="str">加密字符串</param>
        /// <returns></returns>
        public static string GetMd5(string str)
        {
            // The second argument picks the hash algorithm, and it is the only difference between
            // the two methods.
            return System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(str, "Md5");
        }


        /// <summary>
        /// SHA1加密
        /// </summary>
        /// <param name="str">加密字符串</param>
        /// <returns></returns>
        public static string GetSHA1(string str)
        {
            return System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(str, "SHA1");
        }
    }
}
