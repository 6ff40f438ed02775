// Stands in for the Etcetera (web view, e-mail composer, gallery) and Facebook plugins and the
// crash reporter: each logs what it was asked; nothing leaves this machine.
using System;
using System.IO;
using UnityEngine;

public static class EtceteraAndroid {
	public static void showCustomWebView(string url, bool disableTitle, bool disableBackButton) {
		Debug.Log("EtceteraAndroid: web view " + url);
	}

	public static void showEmailComposer(string toAddress, string subject, string text, bool isHTML, string attachmentFilePath = null) {
		Debug.Log("EtceteraAndroid: e-mail to " + toAddress + ", subject \"" + subject + "\", body \"" + text + "\"" + (attachmentFilePath != null ? ", attachment " + attachmentFilePath : ""));
	}

	public static bool saveImageToGallery(string pathToPhoto, string title) {
		var ok = File.Exists(pathToPhoto);
		Debug.Log("EtceteraAndroid: save to gallery " + pathToPhoto + (ok ? "" : " (no such file)"));
		return ok;
	}
}

public class Facebook {
	public static readonly Facebook instance = new Facebook();

	// Nobody is logged in here, so nothing is posted and the completion handler is not called.
	public void postImage(byte[] image, string message, Action<string, object> completionHandler) {
		Debug.Log("Facebook: post image of " + image.Length + " bytes, message \"" + message + "\" (not logged in)");
	}
}

public static class FacebookManager {
	public static event Action loginSucceededEvent;
}

public static class CrashReporter {
	public static string title;
	public static string text;

	static CrashReporter() {
		AppDomain.CurrentDomain.UnhandledException += (s, e) => Debug.LogError(title + "\n" + text + "\n" + e.ExceptionObject);
	}
}
