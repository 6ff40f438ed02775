using System;

namespace ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// Delegate invoked when a file has been completely processed during a scan operation.
	/// </summary>
	public delegate void CompletedFileHandler(object sender, ScanEventArgs e);
}
