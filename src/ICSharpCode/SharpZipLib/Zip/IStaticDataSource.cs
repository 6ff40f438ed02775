using System;
using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Representing a Source of Data.
	/// </summary>
	/// <overloads>
	/// Delegate signature for getting sources of data for a <see cref="ZipEntry"/>. 
	/// This delegate shape is used when entries are read only.
	/// </overloads> 
	/// <seealso cref="IDynamicDataSource"/>
	public interface IStaticDataSource
	{
		/// <overloads>
		/// Get a source of data.
		/// </overloads>
		/// <returns>Returns a <see cref="Stream"/> providing data.</returns> 
		Stream GetSource();
	}
}
