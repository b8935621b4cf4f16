using System;
using System.Runtime.InteropServices;
using System.Text;

// The shell's COM link object and the interfaces that ShortcutReader calls (Windows only at run time).

[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink
{
}

/// <summary>
/// COM calls go through vtable slots, so these methods must keep this exact order. Removing or
/// reordering one shifts every later call.
/// </summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
internal interface IShellLinkW
{
	/// <summary>
	/// cch is the capacity of the StringBuilder in characters.
	/// </summary>
	void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
	void GetIDList(out IntPtr ppidl);
	void SetIDList(IntPtr pidl);
	void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
	void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
	void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
	void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
	void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
	void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
	void GetHotkey(out short pwHotkey);
	void SetHotkey(short wHotkey);
	void GetShowCmd(out int piShowCmd);
	void SetShowCmd(int iShowCmd);
	void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
	void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
	void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
	void Resolve(IntPtr hwnd, int fFlags);
	void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
}

/// <summary>
/// IPersistFile is the interface through which the link object is loaded from and saved to a file.
/// </summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010b-0000-0000-C000-000000000046")]
internal interface IPersistFile
{
	void GetClassID(out Guid pClassID);
	/// <summary>
	/// PreserveSig returns the HRESULT as an int, so S_FALSE (1, not dirty) can be told apart from
	/// S_OK (0).
	/// </summary>
	[PreserveSig] int IsDirty();
	/// <summary>
	/// dwMode is an STGM access mode.
	/// </summary>
	void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, int dwMode);
	void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
	void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
	void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
}
