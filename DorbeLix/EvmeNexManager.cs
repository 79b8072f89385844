/*
 * Wraps the native dorbelix library's exports in static C# methods for registering language
 * folders, choosing the current language, listing languages per app ID and looking up localized
 * strings. Managed strings go to native code as UTF-16 pointers. Each returned string pointer is
 * copied and freed through Utils, and language ids are wrapped in LanguageID. Integer results are
 * returned unchanged, to be compared with the codes in Types.
 */
using System;
using System.Runtime.InteropServices;
using DorbeLix.Interop;
using LangID2.Interop;


namespace DorbeLix
{
	public class EvmeNexManager
	{
		private const string DllName = "dorbelix.dll";

		/// <summary>
		/// ExactSpelling stops the runtime from trying A- or W-suffixed entry names, so each import
		/// must match its export name exactly.
		/// </summary>
		[DllImport(DllName, ExactSpelling = true)]
		private static extern int DORBELIX_add(
			[MarshalAs(UnmanagedType.LPWStr)] string sLangFolder,
			[MarshalAs(UnmanagedType.LPWStr)] string sLangFilePrefix,
			[MarshalAs(UnmanagedType.LPWStr)] string sAppID);

		[DllImport(DllName, ExactSpelling = true)]
		private static extern int DORBELIX_reload();

		[DllImport(DllName, ExactSpelling = true)]
		private static extern int DORBELIX_setCurrentLanguage([MarshalAs(UnmanagedType.LPWStr)] string sLanguageID);

		[DllImport(DllName, ExactSpelling = true)]
		private static extern IntPtr DORBELIX_getCurrentLanguage();

		[DllImport(DllName, ExactSpelling = true)]
		private static extern int DORBELIX_getLanguageCount(
			[MarshalAs(UnmanagedType.LPWStr)] string sAppID
			);

		[DllImport(DllName, ExactSpelling = true)]
		private static extern IntPtr DORBELIX_getLanguage(
			[MarshalAs(UnmanagedType.LPWStr)] string sAppID,
			int index
			);

		[DllImport(DllName, ExactSpelling = true)]
		private static extern IntPtr DORBELIX_getLanguageFile(
			[MarshalAs(UnmanagedType.LPWStr)] string sAppID,
			int index
			);

		[DllImport(DllName, ExactSpelling = true)]
		private static extern IntPtr DORBELIX_getLocalString(
			[MarshalAs(UnmanagedType.LPWStr)] string sID,
			[MarshalAs(UnmanagedType.LPWStr)] string sDefault
			);

		public static int Add(string sLangPath, string sPrefix, string sAppID) {
			return DORBELIX_add(sLangPath, sPrefix, sAppID);
		}

		public static int Reload() {
			return DORBELIX_reload();
		}

		/// <summary>
		/// The native side receives LanguageID.FullID, and a bad id can come back as
		/// Types.DORBELIX_INVALID_LANGUAGEID.
		/// </summary>
		public static int SetCurrentLanguage(LanguageID languageID) {
			return DORBELIX_setCurrentLanguage(languageID.FullID);
		}

		/// <summary>
		/// Each read calls native code and builds a fresh LanguageID, so nothing is cached here.
		/// </summary>
		public static LanguageID CurrentLanguage {
			get {
				return new LanguageID(Utils.getStringFromIntPtr(DORBELIX_getCurrentLanguage()));
			}
		}

		public static int GetLanguageCount(string sAppID) {
			return DORBELIX_getLanguageCount(sAppID);
		}

		public static LanguageID GetLanguage(string sAppID, int nIndex) {
			return new LanguageID(Utils.getStringFromIntPtr(DORBELIX_getLanguage(sAppID, nIndex)));
		}

		/// <summary>
		/// The returned LanguageFile owns the native handle and releases it when disposed or
		/// finalized.
		/// </summary>
		public static LanguageFile GetLanguageFile(string sAppID, int nIndex) {
			return new LanguageFile(DORBELIX_getLanguageFile(sAppID, nIndex));
		}

		public static string GetLocalString(string sID, string sDefault)
		{
			return Utils.getStringFromIntPtr(DORBELIX_getLocalString(sID, sDefault));
		}

		/// <summary>
		/// Short alias that forwards to GetLocalString; sDefault goes to native code along with
		/// sID.
		/// </summary>
		public static string _(string sID, string sDefault)
		{
			return GetLocalString(sID, sDefault);
		}
	}
}
