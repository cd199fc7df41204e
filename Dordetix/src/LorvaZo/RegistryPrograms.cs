/*
 * Read lists the programs registered under the Windows Uninstall key, scanning the current user
 * hive and then both registry views of the local machine. Subkeys without a display name are
 * skipped, and missing or non-text values become empty strings. Errors are swallowed per hive and
 * per subkey, so one unreadable entry does not stop the scan.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace LorvaZo;

/// <summary>Una entrada de "Desinstalar un programa".</summary>
public sealed class UninstallEntry
{
	public string DisplayName { get; set; } = "";
	public string DisplayVersion { get; set; } = "";
	public string Publisher { get; set; } = "";
	public string InstallLocation { get; set; } = "";
	public string UninstallString { get; set; } = "";
	public string DisplayIcon { get; set; } = "";
}

/// <summary>El "Desinstalar un programa" de Windows: las dos colmenas donde se inscriben los instaladores.</summary>
public sealed class RegistryPrograms : IInstalledPrograms
{
	const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

	public List<UninstallEntry> Read()
	{
		var list = new List<UninstallEntry>();
		// The local machine is read in both the 64-bit and 32-bit views, because 32-bit installers
		// register under the redirected 32-bit view.
		foreach(var (hive, view) in new[] { (RegistryHive.CurrentUser, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32) })
		{
			try
			{
				using var root = RegistryKey.OpenBaseKey(hive, view);
				using var keys = root.OpenSubKey(UninstallRoot);
				// A hive that has no Uninstall key is skipped.
				if(keys == null) continue;
				foreach(var name in keys.GetSubKeyNames())
					try
					{
						using var key = keys.OpenSubKey(name);
						var display = key?.GetValue("DisplayName") as string;
						// A DisplayName that is not a string becomes null through "as string" and
						// is skipped, as is a blank one.
						if(string.IsNullOrWhiteSpace(display)) continue;
						list.Add(new UninstallEntry
						{
							DisplayName = display,
							DisplayVersion = key!.GetValue("DisplayVersion") as string ?? "",
							Publisher = key.GetValue("Publisher") as string ?? "",
							InstallLocation = key.GetValue("InstallLocation") as string ?? "",
							UninstallString = key.GetValue("UninstallString") as string ?? "",
							DisplayIcon = key.GetValue("DisplayIcon") as string ?? "",
						});
					}
					catch {}
			}
			catch {}
		}
		// Entries keep the scan order, current user first, and are not deduplicated across hives
		// or views.
		return list;
	}
}
