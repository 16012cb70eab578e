/*
 * Checks a value's runtime type with is, so null gives false from both methods; IsNumber accepts
 * only the eleven built-in integer, floating-point and decimal types, not char or bool.
 */
using System;

namespace Talravan.DBUtility
{
    /// <summary>
    /// 判断对象的类型
    /// </summary>
    public class TypeOf
    {
        /// <summary>
        /// 是否为数字类型
        /// </summary>
        public static bool IsNumber(object o)
        {
            return o is byte || o is sbyte || o is short || o is ushort || o is int || o is uint
                || o is long || o is ulong || o is float || o is double || o is decimal;
        }

        /// <summary>
        /// 是否为日期类型
        /// </summary>
        public static bool IsDateTime(object o)
        {
            return o is DateTime;
        }
    }
}
