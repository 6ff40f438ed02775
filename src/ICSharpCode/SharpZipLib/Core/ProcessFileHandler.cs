namespace ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// Delegate invoked when a file is successfully processed.
	/// </summary>
	public delegate void ProcessFileHandler(object sender, ScanEventArgs e);
}
