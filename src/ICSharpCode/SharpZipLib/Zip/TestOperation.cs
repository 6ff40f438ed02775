namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// The kind of testing that is to be performed.
	/// </summary>
	public enum TestOperation
	{
		/// <summary>
		/// Setting up testing.
		/// </summary>
		Initialising,

		/// <summary>
		/// Testing an individual <see cref="ZipEntry">entry </see> header
		/// </summary>
		EntryHeader,
		/// <summary>
		/// Testing an individual <see cref="ZipEntry">entry </see> body
		/// </summary>
		EntryData,
		/// <summary>
		/// The entry has been completely tested.
		/// </summary>
		EntryComplete,

		/// <summary>
		/// Miscellaneous test operations.
		/// </summary>
		MiscellaneousTests,

		/// <summary>
		/// Testing is complete
		/// </summary>
		Complete,
	}
}
