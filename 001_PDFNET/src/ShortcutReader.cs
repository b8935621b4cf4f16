using System;
using System.Text;

public static class ShortcutReader
{
	/// <summary>
	/// Resolves a .lnk file through the shell COM link object.
	/// </summary>
	public static string GetShortcutTarget(string shortcutPath)
	{
		// Create COM objects
		var shell = new ShellLink();
		IShellLinkW link = (IShellLinkW)shell;
		IPersistFile persistFile = (IPersistFile)link;

		// Load the .lnk file
		persistFile.Load(shortcutPath, 0);

		// Get target path
		var sb = new StringBuilder(260);
		link.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
		return sb.ToString();
	}
}
