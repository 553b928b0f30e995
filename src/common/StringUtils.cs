/*
 * Turns bytes into uppercase hex with a chosen separator, so {0x1A,0x2B} with " " gives "1A 2B".
 * It also parses unseparated hex text back to bytes.
 */
using System;

namespace common
{
    public static class StringUtils
    {
        public static string bytesToHexString(byte[] bytes, string separator)
        {
            return BitConverter.ToString(bytes).Replace("-", separator);
        }

        public static byte[] hexStringToBytes(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
