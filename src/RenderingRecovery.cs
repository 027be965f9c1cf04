/*
 * Stores and applies a choice between GPU and software rendering for the embedded browser.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BraroLin
{
	internal static class RenderingRecovery
	{
		internal static string PreferencePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneMex", "software-rendering.txt"); } }

		internal static bool Enabled()
		{
			// A missing or unreadable file means false. Only "1", after trimming, enables software
			// mode.
			try { return File.ReadAllText(PreferencePath).Trim() == "1"; }
			catch { return false; }
		}

		internal static void Save(bool enabled)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath));
			// Written as UTF-8 without a byte order mark.
			File.WriteAllText(PreferencePath, enabled ? "1" : "0", new UTF8Encoding(false));
		}

		internal static bool? RequestedMode(string[] args)
		{
			// The disable flags are checked first, so they win when both kinds are given. Null
			// means no flag, so the saved preference applies.
			if (args.Any(a => string.Equals(a, "--disable-gpu", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "--software-rendering", StringComparison.OrdinalIgnoreCase))) return true;
			if (args.Any(a => string.Equals(a, "--enable-gpu", StringComparison.OrdinalIgnoreCase))) return false;
			return null;
		}

		internal static string BrowserArguments(bool lite, bool software)
		{
			var result = "--enable-features=CalculateNativeWindowOcclusion";
			// Lite mode also turns the GPU off, and additionally reduces motion and limits
			// renderer processes to one.
			if (lite || software) result += " --disable-gpu --disable-gpu-compositing";
			if (lite) result += " --force-prefers-reduced-motion --renderer-process-limit=1";
			return result;
		}

		internal static bool ShouldRetrySoftware(bool software, bool ready, bool shuttingDown)
		{
			// Retry only when not already in software mode, the browser never became ready, and no
			// shutdown is under way.
			return !software && !ready && !shuttingDown;
		}
	}
}
