// Stand-in for Google Play OBB Downloader: this is not Android, so there is no expansion file to find or fetch.
public static class GooglePlayDownloader
{
	/// <summary>
	/// Always false here, whereas the plugin reports whether the app runs on Android.
	/// </summary>
	public static bool RunningOnAndroid() => false;

	public static string GetExpansionFilePath() => null;

	public static string GetMainOBBPath(string expansionFilePath) => null;

	public static string GetPatchOBBPath(string expansionFilePath) => null;

	public static void FetchOBB()
	{
	}
}
