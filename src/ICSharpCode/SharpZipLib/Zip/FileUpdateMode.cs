namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines the desired handling when updating
	/// archives direct to file.
	/// </summary>
	public enum FileUpdateMode {
		/// <summary>
		/// Perform all updates on temporary files ensuring
		/// that the original file is saved.
		/// </summary>
		Safe,
		/// <summary>
		/// Update the archive directly, which is faster
		/// but less safe.
		/// </summary>
		Direct,
	}	
}
