using System;

namespace ICSharpCode.SharpZipLib.Zip
{
	
	/// <summary>
	/// Delegate invoked during <see cref="ZipFile.TestArchive(bool, TestStrategy, ZipTestResultHandler)">testing</see> if supplied as a parameter.
	/// </summary>
	public delegate void ZipTestResultHandler(TestStatus status, string message);
}
