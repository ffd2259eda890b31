/*
 * Tests Installer against scans from Machine: Apply on a matching package, and Incompatible's
 * verdicts on Windows version, Office and architecture read from a package's file name.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MelleRo.Tests
{
	public class InstallerTests
	{
		[Fact]
		public void ApplyRunsWusaOnAMatchingMsuAndRemovesItsScratchFolder()
		{
			Inventory inventory = Machine.Scan("10.0.19045", "KB5034441");
			string folder = Machine.Folder(), target = Path.Combine(folder, "updates.zip");
			// The architecture comes from the scan, so the package matches whatever the host
			// reports.
			string package = Machine.Write(folder, "windows10.0-kb5040000-" + inventory.Architecture + ".msu", "update");
			UpdateArchive.Build(target, new[] { package }, inventory);
			// This snapshot of mellero-* temporary folders is compared after Apply, so Apply must
			// leave none of its own behind.
			string[] scratch = Directory.GetDirectories(Path.GetTempPath(), "mellero-*");

			Assert.Equal(0, Installer.Apply(UpdateArchive.Read(target).Single(), inventory));
			Assert.Equal(new[] { "KB5034441", "KB5040000" }, File.ReadAllLines(Environment.GetEnvironmentVariable("WINDOWS_HOTFIXES")));
			Assert.Equal(scratch, Directory.GetDirectories(Path.GetTempPath(), "mellero-*"));
		}

		[Fact]
		public void IncompatibleChecksTheWindowsVersionOfficeAndTheArchitecture()
		{
			Assert.Equal(Localization.Get(30), Installer.Incompatible("windows-kb1234567.msu", Machine.Scan("5.1.2600")));
			Inventory seven = Machine.Scan("6.1.7601"), eightOne = Machine.Scan("6.3.9600"), ten = Machine.Scan("10.0.19045"), eleven = Machine.Scan("10.0.22631");
			Assert.Equal(Localization.Get(31), Installer.Incompatible("office-kb1234567.msp", ten));
			Assert.Null(Installer.Incompatible("windows6.1-kb1234567.msu", seven));
			// The windowsX.Y tag must fit the system: 6.1 fails on 6.3, and windows11.0 fails on
			// build 19045 but passes on 22631.
			Assert.Equal(Localization.Get(39), Installer.Incompatible("windows6.1-kb1234567.msu", eightOne));
			Assert.Equal(Localization.Get(39), Installer.Incompatible("windows11.0-kb1234567.msu", ten));
			Assert.Null(Installer.Incompatible("windows11.0-kb1234567.msu", eleven));

			string other = ten.Architecture == "x64" ? "arm64" : "x64";
			Assert.Equal(Localization.Get(32), Installer.Incompatible("windows10.0-kb1234567-" + other + ".msu", ten));
			Assert.Null(Installer.Incompatible("windows10.0-kb1234567-" + ten.Architecture + ".msu", ten));
			// amd64 and x64 get the same verdict, and a name with no version tag or architecture
			// passes.
			Assert.Equal(Installer.Incompatible("windows10.0-kb1234567-x64.msu", ten), Installer.Incompatible("windows10.0-kb1234567-amd64.msu", ten));
			Assert.Null(Installer.Incompatible("kb1234567.msu", ten));
		}
	}
}
