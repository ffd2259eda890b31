using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The stand-ins read WINDOWS_VERSION and WINDOWS_HOTFIXES from this process's environment, which
// the tests set for themselves, so they must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelleRo.Tests
{
	/// <summary>
	/// Points Mono's registry and HOME (its certificate store) at a temporary folder before
	/// anything reads them, and sets the stand-ins' variables for a scan.
	/// </summary>
	static class Machine
	{
		static readonly string Root = Path.Combine(Path.GetTempPath(), "MelleRoTests-" + Guid.NewGuid().ToString("N"));

		static Machine()
		{
			Directory.CreateDirectory(Root);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
			Environment.SetEnvironmentVariable("HOME", Folder());
		}

		internal static string Folder()
		{
			string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// Scans with the given version; hotfixes null leaves WINDOWS_HOTFIXES unset.
		/// </summary>
		internal static Inventory Scan(string version, params string[] hotfixes)
		{
			Environment.SetEnvironmentVariable("WINDOWS_VERSION", version);
			string file = hotfixes == null ? null : Path.Combine(Folder(), "hotfixes.txt");
			if(file != null) File.WriteAllLines(file, hotfixes);
			Environment.SetEnvironmentVariable("WINDOWS_HOTFIXES", file);
			return Inventory.Scan();
		}

		internal static void Run(string program, string arguments, string folder)
		{
			using(Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = folder }))
			{
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
		}

		internal static string Write(string folder, string name, string content)
		{
			string path = Path.Combine(folder, name);
			File.WriteAllText(path, content);
			return path;
		}

		/// <summary>
		/// The registry's machine hive, reached only through this class, after its path is set.
		/// </summary>
		internal static RegistryKey LocalMachine { get { return Registry.LocalMachine; } }
	}
}
