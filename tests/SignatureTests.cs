/*
 * Tests Installer's signature check and Apply on real signed programs. The SignedPrograms fixture
 * is built once for the class. It compiles the program with mcs, then for each name makes a
 * self-signed certificate, signs a copy with it, and adds the certificate to the Trust store under
 * the temporary HOME.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MelleRo.Tests
{
	/// <summary>
	/// Signs a small program that exits with 7, once as "Microsoft Corporation" and once as
	/// "Microsoft Corporation Ltd", with certificates made here and trusted in the temporary store.
	/// </summary>
	public class SignedPrograms
	{
		internal readonly string Folder = Machine.Folder(), Unsigned, Microsoft, Other;

		public SignedPrograms()
		{
			File.WriteAllText(Path.Combine(Folder, "exit.cs"), "class Exit { static int Main() { return 7; } }");
			// KB1234567 in every name lets UpdateArchive accept these exe files as packages.
			Unsigned = Path.Combine(Folder, "unsigned-KB1234567.exe");
			Machine.Run("mcs", "-out:" + Unsigned + " exit.cs", Folder);
			Microsoft = Sign("Microsoft Corporation", "tool-KB1234567-x64.exe");
			Other = Sign("Microsoft Corporation Ltd", "other-KB1234567.exe");
		}

		string Sign(string name, string program)
		{
			string key = Guid.NewGuid().ToString("N"), path = Path.Combine(Folder, program);
			File.Copy(Unsigned, path);
			Machine.Run("makecert", "-r -n \"CN=" + name + "\" -sv " + key + ".pvk " + key + ".cer", Folder);
			Machine.Run("cert2spc", key + ".cer " + key + ".spc", Folder);
			Machine.Run("signcode", "-spc " + key + ".spc -v " + key + ".pvk " + program, Folder);
			Machine.Run("certmgr", "-add -c Trust " + key + ".cer", Folder);
			return path;
		}
	}

	public class SignatureTests : IClassFixture<SignedPrograms>
	{
		readonly SignedPrograms programs;
		public SignatureTests(SignedPrograms programs) { this.programs = programs; }

		[Fact]
		public void OnlyATrustedUnchangedMicrosoftSignaturePasses()
		{
			Assert.True(Installer.MicrosoftSignature(programs.Microsoft));
			// A subject that only starts with Microsoft Corporation is refused, and so is an
			// unsigned file.
			Assert.False(Installer.MicrosoftSignature(programs.Other));
			Assert.False(Installer.MicrosoftSignature(programs.Unsigned));
			string changed = Path.Combine(Machine.Folder(), "changed-KB1234567.exe");
			byte[] bytes = File.ReadAllBytes(programs.Microsoft);
			// Flipping one bit of a signed copy must make the check fail.
			bytes[0x210] ^= 1;
			File.WriteAllBytes(changed, bytes);
			Assert.False(Installer.MicrosoftSignature(changed));
		}

		[Fact]
		public void ApplyStartsASignedProgramAndRefusesAnUnsignedOne()
		{
			Inventory inventory = Machine.Scan("10.0.19045", "KB5034441");
			string target = Path.Combine(Machine.Folder(), "updates.zip");
			// Build does not refuse the unsigned program, but Apply does, with string 33. The
			// signed program runs and Apply returns its exit code, 7.
			UpdateArchive.Build(target, new[] { programs.Microsoft, programs.Unsigned }, inventory);
			ArchiveItem[] items = UpdateArchive.Read(target);

			Assert.Equal(7, Installer.Apply(items.Single(item => item.Name == "tool-KB1234567-x64.exe"), inventory));
			var error = Assert.Throws<IOException>(() => Installer.Apply(items.Single(item => item.Name == "unsigned-KB1234567.exe"), inventory));
			Assert.Equal(Localization.Get(33), error.Message);
		}
	}
}
