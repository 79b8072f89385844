/*
 * Registers the language files in the lang folder beside the program, lists them, then switches to
 * the language named by the first argument and burns the remaining arguments as files. Steps run
 * in a fixed order: register languages, list them, set the current language, add files, pick a
 * drive, then burn and report. The language is set before any burning so the later messages use
 * it.
 */
using System;
using System.IO;
using System.Linq;
using BurningStudioSmart;
using DorbeLix;
using DorbeLix.Interop;
using LangID2.Interop;
using Burner = BurningStudioSmart.BurningStudioSmart;

namespace Example
{
    /// <summary>
    /// Lists the languages in lang/ and sets the one given, then burns the files given to the first
    /// drive of BSSMART_DRIVES. Every message comes from the current language.
    /// </summary>
    public static class Program
    {
        private const string AppID = "example";

        /// <summary>
        /// Started as: dotnet run --project example -- &lt;language ID&gt; &lt;file&gt;...
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                // This runs before the languages are registered, so no language file can supply
                // this text yet.
                Console.WriteLine(EvmeNexManager._("usage", "Usage: dotnet run --project example -- <language ID> <file>..."));
                return;
            }

            EvmeNexManager.Add(Path.Combine(AppContext.BaseDirectory, "lang"), "lang_", AppID);
            // Count and index both use the same AppID that was registered on the line above.
            for (int i = 0; i < EvmeNexManager.GetLanguageCount(AppID); i++)
            {
                using (LanguageFile file = EvmeNexManager.GetLanguageFile(AppID, i))
                    Console.WriteLine(EvmeNexManager._("language", "Language {0} by {1}"), file.LanguageID.FullID, file.Author);
            }
            // The listing above ran before this call, so its lines use the previous language.
            if (Types.DORBELIX_INVALID_LANGUAGEID == EvmeNexManager.SetCurrentLanguage(new LanguageID(args[0])))
                Console.WriteLine(EvmeNexManager._("unknown_language", "Unknown language {0}: the default texts are used."), args[0]);

            using (Burner burner = new Burner())
            {
                foreach (string file in args.Skip(1))
                {
                    // A missing file is still passed on with size 0, and AddFile's result reports
                    // the failure.
                    long size = File.Exists(file) ? new FileInfo(file).Length : 0;
                    if (!burner.AddFile(Path.GetFileName(file), size, Path.GetFullPath(file)))
                        Console.WriteLine(EvmeNexManager._("file_not_added", "Could not add {0}."), file);
                }
                foreach (Drive drive in burner.Drives)
                    Console.WriteLine(EvmeNexManager._("drive", "Drive: {0}"), drive);
                // With no drive, no current drive is set and Work still runs.
                if (burner.Drives.Count > 0)
                    burner.SetCurrentDriveURI(burner.Drives[0].URI);

                Burner.Result result = burner.Work();
                Console.WriteLine(EvmeNexManager._("result", "Result: {0}, state: {1}, {2}% written"),
                    result, burner.GetState(), burner.GetStateInfo().nPercent);
                // The error text is only read when the state after Work is Error.
                if (Burner.State.Error == burner.GetState())
                    Console.WriteLine(EvmeNexManager._("error", "Error: {0}"), burner.GetError());
            }
        }
    }
}
