/*
 * Builds time-limited S3 GET links signed with HMAC-SHA1 in the query-string form of request
 * signing. The credentials are decoded once from a Base64 text holding the access key and the
 * secret key on two lines. The expiry is recomputed at most once an hour and always lies one day
 * ahead of that moment.
 */
using UnityEngine;
using System;
using System.Text;

public class AwsS3 {
    private static string accessKey = null;
    private static string secretKey;
    private static string valid_until;
    private static float last_update;

    /**
     * Expects to receive Path without a starting '/'
     */
    public static string getTemporaryLink(string bucket, string path, string valid_until, string method) {
        // The path must be non-empty. A trailing slash is dropped so that the signed resource
        // matches the URL that is built.
        if (path[path.Length - 1] == '/')
            path = path.Substring(0, path.Length - 1);

        // Encoded slashes are turned back into "/" so that the signed uri and the URL path are
        // identical.
        path = path.Replace("%2F", "/").Replace("%2f", "/");
        string uri = "/" + bucket + "/" + path;

        // The lines of the string to sign are joined with "\n"; string.Join writes the null MD5
        // and Content-Type entries as empty lines.
        string[] sigData = {
                            method,     // Verb
                            null,       // MD5
                            null,       // Content-Type
                            valid_until,// 1 day
                            uri
                           };

        string sig = SHA1.hmacSHA1(secretKey, string.Join("\n", sigData));
        // The Base64 signature may contain "=", "+" and "/", which are percent-encoded so they
        // survive as query text.
        return "http://s3.amazonaws.com/" + bucket + "/" + path + "?" +
        "AWSAccessKeyId=" + accessKey + "&Expires=" + valid_until + "&Signature=" + sig.Replace("=", "%3d").Replace("+", "%2b").Replace("/", "%2f");
    }

    public static string getTemporaryLink(string awskey, string bucket, string path) {
        // A zero last_update forces the first computation. Afterwards, links made within the same
        // hour share one Expires value and so one signature.
        if (last_update == 0 || Time.realtimeSinceStartup - last_update > 3600) { // update every hour
            last_update = Time.realtimeSinceStartup;
            if (accessKey == null) {
                var decoder = new ASCIIEncoding();
                var decKey = decoder.GetString(Convert.FromBase64String(awskey)).Split('\n');
                accessKey = decKey[0];
                secretKey = decKey[1];
            }
            // Unix seconds plus 86400: if now is 1000 s after the epoch, Expires becomes "87400".
            valid_until = ((long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds + 3600 * 24 * 1).ToString();
        }

        return getTemporaryLink(bucket, path, valid_until, "GET");
    }

}
