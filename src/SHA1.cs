using System;
using System.Security.Cryptography;
using System.Text;

public static class SHA1 {
    /// <summary>
    /// Base64 of the HMAC-SHA1 of the UTF-8 data under the UTF-8 key.
    /// </summary>
    public static string hmacSHA1(string key, string data) {
        using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key))) {
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }
    }
}
