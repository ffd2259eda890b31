/*
 * Tests UpdateArchive on real files. Build packs chosen packages into a ZIP, checking them against
 * an Inventory. Read lists the archive's items, and CopyVerified writes one item back out. The Zip
 * and Write helpers build archives by hand to show which ones Read must refuse.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using Xunit;

namespace MelleRo.Tests
{
	public class ArchiveTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own folder and a fresh
		/// scan of build 10.0.19045 with one installed update.
		/// </summary>
		readonly string folder = Machine.Folder();
		readonly Inventory inventory = Machine.Scan("10.0.19045", "KB5034441");

		[Fact]
		public void BuildThenReadListsTheDistinctPackagesAndCopyGivesBackTheirBytes()
		{
			string a = Machine.Write(folder, "windows10.0-kb5040000-x64.msu", "first");
			string b = Machine.Write(folder, "Office-KB5002000.msp", "second");
			// This has the same bytes as the first file under another name. Build must therefore
			// count 2 and list only the first name. The listing puts the Office file first, which
			// is why items[0] copies back as "second".
			string c = Machine.Write(folder, "windows10.0-kb5040002-x64.msu", "first");
			string target = Path.Combine(folder, "updates.zip");

			Assert.Equal(2, UpdateArchive.Build(target, new[] { a, b, c }, inventory));
			ArchiveItem[] items = UpdateArchive.Read(target);
			Assert.Equal(new[] { "Office-KB5002000.msp", "windows10.0-kb5040000-x64.msu" }, items.Select(item => item.Name));
			string copy = Path.Combine(folder, "copy");
			UpdateArchive.CopyVerified(items[0], copy);
			Assert.Equal("second", File.ReadAllText(copy));
		}

		[Fact]
		public void BuildStopsAtAnUnsupportedOrEmptyFileAndAtAnExistingTarget()
		{
			string good = Machine.Write(folder, "windows10.0-kb5040000-x64.msu", "first");
			// One exe without a KB number and one empty package. Each must stop the whole build
			// with string 26 plus its file name, leaving no target and no .mellero-* file behind.
			foreach(string bad in new[] { Machine.Write(folder, "readme.exe", "text"), Machine.Write(folder, "empty-KB5040001.msu", "") })
			{
				string target = Path.Combine(folder, "bad.zip");
				var error = Assert.Throws<IOException>(() => UpdateArchive.Build(target, new[] { good, bad }, inventory));
				Assert.Equal(Localization.Get(26) + Path.GetFileName(bad), error.Message);
				Assert.False(File.Exists(target));
				Assert.Empty(Directory.GetFiles(folder, ".mellero-*"));
			}
			// An existing target is refused rather than overwritten, and it keeps its content.
			string existing = Machine.Write(folder, "existing.zip", "keep");
			Assert.Throws<IOException>(() => UpdateArchive.Build(existing, new[] { good }, inventory));
			Assert.Equal("keep", File.ReadAllText(existing));
			Assert.Empty(Directory.GetFiles(folder, ".mellero-*"));
		}

		/// <summary>
		/// Writes a ZIP of the given parts by hand; a null manifest leaves the manifest out.
		/// </summary>
		string Zip(string manifest, string part)
		{
			string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
			using(Package package = Package.Open(path, FileMode.CreateNew))
			{
				if(manifest != null) Write(package, "/inventory.txt", manifest);
				Write(package, part, "content");
			}
			return path;
		}

		static void Write(Package package, string uri, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			using(Stream stream = package.CreatePart(new Uri(uri, UriKind.Relative), "application/octet-stream").GetStream())
				stream.Write(bytes, 0, bytes.Length);
		}

		[Fact]
		public void ReadRefusesForeignArchivesAndCopyRefusesAChangedPackage()
		{
			string hash = new string('0', 64), package = "/packages/" + hash + "/windows10.0-kb5040000-x64.msu";
			// Read gives string 27 for the same part when the manifest is missing, when it says
			// MELLERO-2, or when the part lies outside /packages/.
			foreach(string zip in new[] { Zip(null, package), Zip("MELLERO-2\r\n", package), Zip("MELLERO-1\r\n", "/other/windows10.0-kb5040000-x64.msu") })
				Assert.Equal(Localization.Get(27), Assert.Throws<IOException>(() => UpdateArchive.Read(zip)).Message);

			// With a MELLERO-1 manifest the part is listed, but CopyVerified must refuse it with
			// string 28 and create no copy.
			ArchiveItem changed = UpdateArchive.Read(Zip("MELLERO-1\r\n", package)).Single();
			string copy = Path.Combine(folder, "copy");
			var error = Assert.Throws<IOException>(() => UpdateArchive.CopyVerified(changed, copy));
			Assert.Equal(Localization.Get(28), error.Message);
			Assert.False(File.Exists(copy));
		}

		[Fact]
		public void IsPackageTakesMsuAndMspByExtensionAndExeOnlyWithABoundedKbNumber()
		{
			// Extensions match case-insensitively. An exe passes only with a seven-digit KB number
			// at the start or after a hyphen.
			Assert.True(UpdateArchive.IsPackage("anything.MSU"));
			Assert.True(UpdateArchive.IsPackage("anything.msp"));
			Assert.True(UpdateArchive.IsPackage("tool-KB1234567-x64.exe"));
			Assert.True(UpdateArchive.IsPackage("KB1234567.exe"));
			Assert.False(UpdateArchive.IsPackage("toolKB1234567.exe"));
			Assert.False(UpdateArchive.IsPackage("tool-KB123.exe"));
			Assert.False(UpdateArchive.IsPackage("tool-KB1234567.zip"));
		}
	}
}
