/*
 * Calls engine helpers directly in this process: a signed temporary download link, CSV text turned
 * into rows and into a table keyed by its first column, an object pool with a capacity, and a
 * compress/decompress round trip. Each fact builds its own input and checks the result against
 * values the test works out itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// J24-J27: the public calls that nothing in the game calls yet.
public class PublicCallsTests
{
	[Fact]
	public void S3LinkIsSignedWithHmacSha1OfTheRequest()
	{
		// The credential is the base64 of the access key id and the secret joined by a newline.
		// The link must carry the id and sign with the secret alone.
		string key = Convert.ToBase64String(Encoding.ASCII.GetBytes("AKID\nsecret"));
		// The escaped "%2F" and the trailing slash of the path both become plain "dir/file.zip" in
		// the link.
		string link = AwsS3.getTemporaryLink(key, "bucket", "dir%2Ffile.zip/");
		Assert.StartsWith("http://s3.amazonaws.com/bucket/dir/file.zip?AWSAccessKeyId=AKID&Expires=", link);
		string expires = link.Split(new[] { "Expires=" }, StringSplitOptions.None)[1].Split('&')[0];
		// Expiry is one day ahead, 86400 seconds, with ten seconds of slack each way for the clock
		// moving between the call and this check.
		Assert.InRange(long.Parse(expires) - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 86390, 86410);
		string sig;
		using (var h = new HMACSHA1(Encoding.UTF8.GetBytes("secret")))
			sig = Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes("GET\n\n\n" + expires + "\n/bucket/dir/file.zip")));
		// The expected signature is an HMAC over the method, two empty lines, the expiry and the
		// unescaped resource path. Its base64 characters are then percent-escaped with lowercase
		// hex.
		Assert.EndsWith("&Signature=" + sig.Replace("=", "%3d").Replace("+", "%2b").Replace("/", "%2f"), link);
	}

	[Fact]
	public void CsvDecodesRowsAndTable()
	{
		var rows = GKCSV.CSVDecode("id, name ,hp\r\nslime,\"Big, green\",5\nbat,Bat");
		Assert.Equal(new[] { "id", "name", "hp" }, rows[0]);
		Assert.Equal(new[] { "slime", "Big, green", "5" }, rows[1]);
		Assert.Equal(new[] { "bat", "Bat" }, rows[2]);
		// For a repeated id the later row replaces the whole entry, so slime keeps only name and
		// hp and drops the cell that has no header. A short row simply lacks the missing columns.
		Hashtable table = GKCSV.Get2DHashtable("id,name,hp\nslime,Slime,5\nslime,Other,6,extra\nbat,Bat\nrat,,3");
		Assert.Equal("Other", ((Hashtable)table["slime"])["name"]);
		Assert.Equal(2, ((Hashtable)table["slime"]).Count);
		Assert.False(((Hashtable)table["bat"]).ContainsKey("hp"));
		// An empty cell keeps its column.
		Assert.Equal(new[] { "", "3" }, new[] { ((Hashtable)table["rat"])["name"], ((Hashtable)table["rat"])["hp"] });
		// An unterminated quoted field makes the whole decode return null.
		Assert.Null(GKCSV.CSVDecode("a,\"open"));
	}

	[Fact]
	public void PoolReusesAndDestroysPastCapacity()
	{
		int made = 0;
		var destroyed = new List<string>();
		var cleaned = new List<string>();
		// The capacity is one. The factory numbers each new item, and the destroy and clean
		// callbacks record what they are given.
		var pool = new GKPool<string>(1, () => "new" + made++, destroyed.Add, cleaned.Add);
		string a = pool.pull(), b = pool.pull();
		Assert.Equal(new[] { "new0", "new1" }, new[] { a, b });
		pool.push(a);
		pool.push(b);
		Assert.Equal(new[] { "new0", "new1" }, cleaned);
		// Both pushes clean their item, but only the first fits the pool, so the second is
		// destroyed.
		Assert.Equal(new[] { "new1" }, destroyed);
		Assert.Equal("new0", pool.pull());
		// The pool hands back the kept item first, then creates a third.
		Assert.Equal("new2", pool.pull());
	}

	[Fact]
	public void GzipRoundTripsRawDeflate()
	{
		// GKBinding keeps the host's paths from its first use, so the engine starts first.
		InProcessEngine.Start();
		byte[] data = Encoding.UTF8.GetBytes(string.Concat(System.Linq.Enumerable.Repeat("puzzle piece ", 400)));
		byte[] packed = GKBinding.Gzip(data);
		// 400 repeats of one phrase must shrink to under a tenth of their size.
		Assert.True(packed.Length < data.Length / 10);
		Assert.Equal(data, GKBinding.UnGzip(packed));
		// Bytes that are not valid compressed data give null, not an exception.
		Assert.Null(GKBinding.UnGzip(new byte[] { 1, 2, 3 }));
		// Data that does not shrink comes back whole.
		byte[] noise = new byte[1000];
		new Random(1).NextBytes(noise);
		Assert.Equal(noise, GKBinding.UnGzip(GKBinding.Gzip(noise)));
	}
}
