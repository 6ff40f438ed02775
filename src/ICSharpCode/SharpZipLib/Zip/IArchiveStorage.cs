using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines facilities for data storage when updating Zip Archives.
	/// </summary>
	public interface IArchiveStorage
	{
		/// <summary>
		/// Get the <see cref="FileUpdateMode">update mode</see> applicable.
		/// </summary>
		FileUpdateMode UpdateMode { get; }
		
		/// <summary>
		/// Get an empty <see cref="Stream"/> that can be used for temporary output.
		/// </summary>
		/// <returns>Returns a temporary output <see cref="Stream"/></returns>
		/// <seealso cref="ConvertTemporaryToFinal"></seealso>
		Stream GetTemporaryOutput();
		
		/// <summary>
		/// Convert a temporary <see cref="Stream">output stream</see> to its final <see cref="Stream">form</see>.
		/// </summary>
		/// <returns>Returns a <see cref="Stream"/> that can be used to read 
		/// the final storage for the archive.
		/// </returns>
		/// <seealso cref="MakeTemporaryCopy">MakeTemporaryCopy</seealso>
		/// <seealso cref="GetTemporaryOutput">GetTemporaryOutput</seealso>
		Stream ConvertTemporaryToFinal();
		
		/// <summary>
		/// Make a temporary <see cref="Stream">copy</see> of the passed <see cref="Stream"/>.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> to copy.</param>
		/// <returns>Returns a temporary output <see cref="Stream"/> that is a copy of the input.</returns>
		Stream MakeTemporaryCopy(Stream stream);
		
		/// <summary>
		/// Return a <see cref="Stream"/> suitable for performing direct 
		/// updates on the original source.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> to open for direct update.</param>
		/// <returns>Returns a <see cref="Stream"/> suitable for direct updating.</returns>
		/// <remarks>If the <paramref name="stream"/> passed is suitable for updating
		/// then this value can be returned without change.</remarks>
		Stream OpenForDirectUpdate(Stream stream);
		
		/// <summary>
		/// Dispose this instance.
		/// </summary>
		void Dispose();
	}

}
