/*
 * Tests EvmeNexManager, which holds its language files per process and keyed by app ID. Each test
 * writes "key=value" language files into its own temporary folder, registers them under a new app
 * ID with a file-name prefix, and then checks the listed languages, file headers, current language
 * and translated strings. Dispose deletes the folder.
 */
using System;
using System.IO;
using DorbeLix;
using DorbeLix.Interop;
using LangID2.Interop;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The jobs of DorbeLix on stubs/dorbelix.c. Its state is one per process: each test registers
	/// its own app ID, and the tests of this class run one after another.
	/// </summary>
	public class DorbeLixTests : IDisposable {
		private readonly string folder = Directory.CreateTempSubdirectory().FullName;

		private void Write(string name, string text) {
			File.WriteAllText(Path.Combine(folder, name), text);
		}

		public void Dispose() {
			Directory.Delete(folder, true);
		}

		[Fact]
		public void AddListsTheLanguagesOfAnApp() {
			Write("lang_en.txt", "LanguageID=en-US\n");
			Write("lang_de.txt", "LanguageID=de-DE\n");
			// This file does not start with the "lang_" prefix, so only two languages are listed.
			Write("other_fr.txt", "LanguageID=fr-FR\n");

			Assert.Equal(Types.DORBELIX_OK, EvmeNexManager.Add(folder, "lang_", "list"));
			Assert.Equal(2, EvmeNexManager.GetLanguageCount("list"));
			Assert.Equal("de-DE", EvmeNexManager.GetLanguage("list", 0).FullID);
			Assert.Equal("en-US", EvmeNexManager.GetLanguage("list", 1).FullID);
			// A folder that does not exist gives DORBELIX_FAILED rather than an empty list.
			Assert.Equal(Types.DORBELIX_FAILED, EvmeNexManager.Add(Path.Combine(folder, "missing"), "lang_", "missing"));
		}

		[Fact]
		public void LanguageFileGivesItsHeader() {
			// "Jürgen" checks that text which is not ASCII comes back unchanged.
			Write("lang_de.txt", "LanguageID=de-DE\nAuthor=Jürgen\nComment=Deutsch\n");
			EvmeNexManager.Add(folder, "lang_", "header");

			var file = EvmeNexManager.GetLanguageFile("header", 0);
			Assert.Equal("de-DE", file.LanguageID.FullID);
			Assert.Equal("header", file.AppID);
			Assert.Equal("Jürgen", file.Author);
			Assert.Equal("Deutsch", file.Comment);
			// A second Dispose must not throw.
			file.Dispose();
			file.Dispose();
		}

		[Fact]
		public void SetCurrentLanguageTakesOnlyALoadedLanguage() {
			Write("lang_it.txt", "LanguageID=it-IT\n");
			EvmeNexManager.Add(folder, "lang_", "current");

			Assert.Equal(Types.DORBELIX_OK, EvmeNexManager.SetCurrentLanguage(new LanguageID("it-IT")));
			// xx-XX was never loaded, so it is rejected and it-IT stays the current language.
			Assert.Equal(Types.DORBELIX_INVALID_LANGUAGEID, EvmeNexManager.SetCurrentLanguage(new LanguageID("xx-XX")));
			Assert.Equal("it-IT", EvmeNexManager.CurrentLanguage.FullID);
		}

		[Fact]
		public void GetLocalStringTranslatesOrGivesTheDefault() {
			Write("lang_nl.txt", "LanguageID=nl-NL\ngreeting=Hallo wereld\nfarewell=Tot ziens, Jürgen\n");
			EvmeNexManager.Add(folder, "lang_", "strings");
			EvmeNexManager.SetCurrentLanguage(new LanguageID("nl-NL"));

			Assert.Equal("Hallo wereld", EvmeNexManager.GetLocalString("greeting", "Hello world"));
			Assert.Equal("Tot ziens, Jürgen", EvmeNexManager._("farewell", "Goodbye"));
			// An unknown key returns the given default text as it is.
			Assert.Equal("Grüße", EvmeNexManager._("unknown", "Grüße"));
		}

		[Fact]
		public void ReloadListsAFileWrittenAfterAdd() {
			Write("lang_en.txt", "LanguageID=en-GB\n");
			EvmeNexManager.Add(folder, "lang_", "reload");
			// This file is written after Add, so the count stays 1 until Reload reads the folder
			// again, and es-ES then comes after en-GB.
			Write("lang_es.txt", "LanguageID=es-ES\n");

			Assert.Equal(1, EvmeNexManager.GetLanguageCount("reload"));
			Assert.Equal(Types.DORBELIX_OK, EvmeNexManager.Reload());
			Assert.Equal(2, EvmeNexManager.GetLanguageCount("reload"));
			Assert.Equal("es-ES", EvmeNexManager.GetLanguage("reload", 1).FullID);
		}
	}
}
