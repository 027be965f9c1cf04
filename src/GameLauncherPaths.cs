/*
 * Finds launcher executables for one publisher's games, from uninstall registry entries and from
 * running processes. Resolve gathers the inputs, and FindGaijinPaths filters them and takes the
 * existence check as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BraroLin
{
	internal sealed class LauncherInstall { internal string Name, Publisher, Location; }
	internal sealed class LauncherExecutable { internal string Path, Company, Product; }

	internal static class GameLauncherPaths
	{
		internal static bool IsGaijinInstall(string name, string publisher)
		{
			// Names that begin with one of three game titles, as whole words, match on their own.
			// For example, a title followed by a space and "Launcher" matches.
			if (Regex.IsMatch(name ?? "", @"^(War Thunder|Enlisted|Crossout)(\s|$)", RegexOptions.IgnoreCase)) return true;
			// A name that contains the vendor word matches only when the publisher also contains
			// it.
			if ((name ?? "").IndexOf("Gaijin", StringComparison.OrdinalIgnoreCase) >= 0)
				return (publisher ?? "").IndexOf("Gaijin", StringComparison.OrdinalIgnoreCase) >= 0;
			return false;
		}

		internal static string[] FindGaijinPaths(IEnumerable<LauncherInstall> installs, IEnumerable<LauncherExecutable> running, Func<string, bool> exists)
		{
			var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var install in installs)
			{
				if (!IsGaijinInstall(install.Name, install.Publisher) || string.IsNullOrWhiteSpace(install.Location)) continue;
				try
				{
					var root = install.Location.Trim().Trim('"');
					if (!Path.IsPathRooted(root)) continue;
					// Each install location is probed for a launcher at its root and in a launcher
					// subfolder.
					foreach (var relative in new[] { "launcher.exe", @"launcher\launcher.exe" })
					{
						var path = Path.GetFullPath(Path.Combine(root, relative));
						if (exists(path)) result.Add(path);
					}
				}
				catch { }
			}
			foreach (var item in running)
			{
				try
				{
					// Running processes count only when they are rooted, named launcher.exe, and
					// carry a matching company or product in their version info.
					if (string.IsNullOrEmpty(item.Path) || !Path.IsPathRooted(item.Path) || !Path.GetFileName(item.Path).Equals("launcher.exe", StringComparison.OrdinalIgnoreCase)) continue;
					var gaijin = (item.Company ?? "").IndexOf("Gaijin", StringComparison.OrdinalIgnoreCase) >= 0
						|| (item.Company ?? "").IndexOf("Targem", StringComparison.OrdinalIgnoreCase) >= 0
						|| Regex.IsMatch(item.Product ?? "", @"^(War Thunder|Enlisted|Crossout)(\s|$)", RegexOptions.IgnoreCase);
					if (gaijin && exists(item.Path)) result.Add(Path.GetFullPath(item.Path));
				}
				catch { }
			}
			// The case-insensitive set removes duplicates between the two sources, and sorting
			// gives a stable order.
			return result.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
		}

		internal static Dictionary<string, string[]> Resolve()
		{
			var installs = new List<LauncherInstall>();
			// Both hives and both registry views are read, because 32-bit and 64-bit uninstall
			// entries are stored separately. Any key that fails to open is skipped.
			foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
				foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
					try
					{
						using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
						using (var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
						{
							if (uninstall == null) continue;
							foreach (var subName in uninstall.GetSubKeyNames())
								try
								{
									using (var app = uninstall.OpenSubKey(subName))
									{
										if (app == null) continue;
										var item = new LauncherInstall
										{
											Name = Convert.ToString(app.GetValue("DisplayName")),
											Publisher = Convert.ToString(app.GetValue("Publisher")),
											Location = Convert.ToString(app.GetValue("InstallLocation"))
										};
										if (IsGaijinInstall(item.Name, item.Publisher)) installs.Add(item);
									}
								}
								catch { }
						}
					}
					catch { }
			var running = new List<LauncherExecutable>();
			foreach (var process in System.Diagnostics.Process.GetProcessesByName("launcher"))
				using (process)
					try
					{
						// MainModule can throw when access is denied, and that process is skipped.
						var path = process.MainModule.FileName;
						var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
						running.Add(new LauncherExecutable { Path = path, Company = version.CompanyName, Product = version.ProductName });
					}
					catch { }
			return new Dictionary<string, string[]> { { "gaijin", FindGaijinPaths(installs, running, File.Exists) } };
		}
	}
}
