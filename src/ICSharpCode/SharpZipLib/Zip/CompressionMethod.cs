/*
 * Lists the compression methods an entry can record. The numbers are the method codes stored in
 * zip headers, so they must not change.
 */
namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// The possible ways of <see cref="CompressionMethod">compressing</see> data. 
	/// </summary>
	public enum CompressionMethod
	{
		/// <summary>
		/// No compression is applied
		/// </summary>
		Stored               = 0,
		Deflated             = 8,
		Deflate64            = 9,
		BZip2                = 11,
		/// <summary>
		/// WinZip special for AES encryption, now supported by SharpZipLib.
		/// </summary>
		WinZipAES            = 99,
	}
}
