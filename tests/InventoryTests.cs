using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace MelleRo.Tests
{
	public class InventoryTests
	{
		const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

		[Fact]
		public void ScanReportsTheVersionTheUpdatesAndMsiOffice()
		{
			using(RegistryKey office = Machine.LocalMachine.CreateSubKey(Uninstall + "ProPlus"))
			{
				office.SetValue("DisplayName", "Microsoft Office Professional Plus 2016");
				office.SetValue("DisplayVersion", "16.0.4266.1001");
				office.SetValue("WindowsInstaller", 1, RegistryValueKind.DWord);
			}
			// This is an MSI Office update, not a product, so it must not add a line to the Office
			// text.
			using(RegistryKey update = Machine.LocalMachine.CreateSubKey(Uninstall + "Update"))
			{
				update.SetValue("DisplayName", "Security Update for Microsoft Office 2016 (KB5002000)");
				update.SetValue("WindowsInstaller", 1, RegistryValueKind.DWord);
			}
			try
			{
				// Case variants collapse to one uppercase KB. The three-digit KB and the entry
				// without a KB are dropped.
				Inventory inventory = Machine.Scan("6.1.7601", "kb5034441", "KB5034441", "KB123", "Update for Windows", "KB890830");
				Assert.Equal(new Version(6, 1, 7601), inventory.OsVersion);
				Assert.Equal(new[] { "KB5034441", "KB890830" }, inventory.Kbs);
				Assert.True(inventory.KbAvailable);
				Assert.True(inventory.MsiOffice);
				string[] office = inventory.Office.Split(new[] { "\r\n" }, StringSplitOptions.None);
				Assert.NotEmpty(office);
				Assert.All(office, line => Assert.StartsWith("MSI: Microsoft Office Professional Plus 2016 · 16.0.4266.1001 · ", line));
				// Summary is three blocks separated by blank lines: Windows with architecture, the
				// Office text, and string 16 followed by the KB count, 2.
				Assert.Equal(new[] { inventory.Windows + " · " + inventory.Architecture, inventory.Office, Localization.Get(16) + 2 },
					inventory.Summary().Split(new[] { "\r\n\r\n" }, StringSplitOptions.None));
			}
			finally
			{
				Machine.LocalMachine.DeleteSubKeyTree(Uninstall + "ProPlus");
				Machine.LocalMachine.DeleteSubKeyTree(Uninstall + "Update");
			}
		}

		[Fact]
		public void ScanRenamesWindows10FromBuild22000AndFailsOnAnUnreadableVersion()
		{
			using(RegistryKey current = Machine.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
			{
				current.SetValue("ProductName", "Windows 10 Pro");
				current.SetValue("DisplayVersion", "23H2");
			}
			try
			{
				// ProductName says Windows 10, yet build 22631 is reported as Windows 11 while
				// 19045 keeps the name. An unparsable version throws with string 17.
				Assert.StartsWith("Windows 11 Pro 23H2 · 10.0.22631 · ", Machine.Scan("10.0.22631").Windows);
				Assert.StartsWith("Windows 10 Pro 23H2 · 10.0.19045 · ", Machine.Scan("10.0.19045").Windows);
				Assert.Equal(Localization.Get(17), Assert.Throws<IOException>(() => Machine.Scan("ten")).Message);
			}
			finally { Machine.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"); }
		}

		[Fact]
		public void WithoutTheUpdateListTheSummarySaysItIsUnavailable()
		{
			Inventory inventory = Machine.Scan("10.0.19045", null);
			Assert.False(inventory.KbAvailable);
			Assert.Empty(inventory.Kbs);
			Assert.False(inventory.MsiOffice);
			Assert.EndsWith(Localization.Get(15) + "\r\n\r\n" + Localization.Get(17), inventory.Summary());
		}
	}
}
