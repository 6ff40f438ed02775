using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>Provides data for a <see cref="ZipEntry"/> with dynamic sourcing</summary>
	/// <seealso cref="IStaticDataSource"/>
	public interface IDynamicDataSource
	{
		/// <summary>Get a source for a <see cref="ZipEntry"/> using its name.</summary>
		/// <param name="entry">The <see cref="ZipEntry">entry name</see> to get data for.</param>
		/// <param name="name">The name of the target entry to open.</param>
		/// <returns>Returns a <see cref="Stream"/> for the wanted source.</returns>
		Stream GetSource(ZipEntry entry, string name);
	}
}
