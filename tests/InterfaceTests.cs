/*
 * Tests how MainForm.ExitMessage maps installer exit codes to strings, and that every language in
 * Localization has exactly as many strings as English.
 */
using System;
using Xunit;

namespace MelleRo.Tests
{
	public class InterfaceTests
	{
		[Fact]
		public void ExitMessageMapsEachInstallerOutcome()
		{
			Assert.Equal(Localization.Get(20), MainForm.ExitMessage(0));
			Assert.Equal(Localization.Get(21), MainForm.ExitMessage(3010));
			Assert.Equal(Localization.Get(21), MainForm.ExitMessage(1641));
			Assert.Equal(Localization.Get(22), MainForm.ExitMessage(0x240006));
			Assert.Equal(Localization.Get(22), MainForm.ExitMessage(-2145124329));
			Assert.Equal(Localization.Get(22), MainForm.ExitMessage(1642));
			Assert.Equal(Localization.Get(19), MainForm.ExitMessage(1223));
			// Any other code gets string 23 followed by the code in decimal.
			Assert.Equal(Localization.Get(23) + "5", MainForm.ExitMessage(5));
		}

		[Fact]
		public void LocalizationFallsBackToEnglishAndEveryLanguageIsComplete()
		{
			string saved = Localization.Current;
			try
			{
				Localization.Current = "en";
				string english = Localization.Get(0);
				int count = 0;
				while(Count(count)) count++;
				Localization.Current = "pt";
				// A code without its own table, here pt, falls back to English.
				Assert.Equal(english, Localization.Get(0));
				Localization.Current = "de";
				Assert.Equal("Diesen PC prüfen", Localization.Get(0));
				foreach(string code in Localization.Codes)
				{
					Localization.Current = code;
					Assert.True(code == "en" || Localization.Get(0) != english, code);
					// Each listed language must translate string 0 and end at exactly the English
					// count.
					Assert.True(Count(count - 1) && !Count(count), code);
				}
			}
			finally { Localization.Current = saved; }
		}

		static bool Count(int index)
		{
			try { return Localization.Get(index) != null; }
			catch(IndexOutOfRangeException) { return false; }
		}
	}
}
