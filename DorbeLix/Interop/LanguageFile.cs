/*
 * Wraps a native language-file handle and reads its language ID, app ID, author and comment
 * through native getters. Each string is copied and its native buffer freed through Utils. Dispose
 * or the finalizer frees the handle and zeroes the pointer, so any later Dispose call does
 * nothing.
 */
using LangID2.Interop;
using System;

namespace DorbeLix.Interop
{
	public class LanguageFile : IDisposable
	{
		private const string DllName = "dorbelix.dll";

		[System.Runtime.InteropServices.DllImport(DllName, ExactSpelling = true)]
		private static extern IntPtr DORBELIX_FILE_getLanguageID(IntPtr instance);

		[System.Runtime.InteropServices.DllImport(DllName, ExactSpelling = true)]
		private static extern IntPtr DORBELIX_FILE_getAppID(IntPtr instance);

		[System.Runtime.InteropServices.DllImport(DllName, ExactSpelling = true)]
		private static extern IntPtr DORBELIX_FILE_getAuthor(IntPtr instance);

		[System.Runtime.InteropServices.DllImport(DllName, ExactSpelling = true)]
		private static extern IntPtr DORBELIX_FILE_getComment(IntPtr instance);

		[System.Runtime.InteropServices.DllImport(DllName, ExactSpelling = true)]
		private static extern void DORBELIX_freeEvmeNexFile(IntPtr instance);

		/// <summary>
		/// IntPtr.Zero marks a handle that is absent or already released; Dispose checks it before
		/// freeing.
		/// </summary>
		private IntPtr instance = IntPtr.Zero;
		private LanguageID languageID;

		public LanguageFile(IntPtr instance)
		{
			this.instance = instance;
		}

		public LanguageID LanguageID {
			get {
				// Only the language ID is cached, after the first read; the other properties call
				// native code on every access.
				if (languageID == null) {
					var id = Utils.getStringFromIntPtr(DORBELIX_FILE_getLanguageID(this.instance));
					languageID = new LanguageID(id);
				}

				return this.languageID;
			}
		}

		public string AppID {
			get {
				return Utils.getStringFromIntPtr(DORBELIX_FILE_getAppID(this.instance));
			}
		}

		public string Author {
			get {
				return Utils.getStringFromIntPtr(DORBELIX_FILE_getAuthor(this.instance));
			}
		}

		public string Comment {
			get {
				return Utils.getStringFromIntPtr(DORBELIX_FILE_getComment(this.instance));
			}
		}

		/// <summary>
		/// The finalizer frees the handle when the caller never called Dispose.
		/// </summary>
		~LanguageFile() {
			Dispose();
		}

		public void Dispose()
		{
			if (instance != IntPtr.Zero) {
				DORBELIX_freeEvmeNexFile(instance);
				instance = IntPtr.Zero;
			}
		}
	}

}
