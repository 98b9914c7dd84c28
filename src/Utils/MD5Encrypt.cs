/*
 * Joins the pairs as key=value with "&" in the dictionary's enumeration order, with no sorting. It
 * then hashes the UTF-8 bytes with MD5 and returns 32 lowercase hex characters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace KDKTCourseLiving.Utils
{
    public static class MD5Encrypt
    {
        public static string Encrypt(Dictionary<object, object> dict)
        {
            var text = string.Join("&", dict.Select(p => p.Key + "=" + p.Value));
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
