namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines factory methods for obtaining tagged data items.
	/// </summary>
	interface ITaggedDataFactory
	{
		/// <summary>
		/// Create a tagged data instance
		/// </summary>
		/// <param name="tag">The tag id to use</param>
		/// <param name="data">The data to use</param>
		/// <param name="offset">Start offset of data</param>
		/// <param name="count">The number of bytes</param>
		/// <returns>Returns an instance of <see cref="ITaggedData"/></returns>
		ITaggedData Create(short tag, byte[] data, int offset, int count);
	}
}
