/*
 * Copies a native string into a managed string, then frees the native buffer, so the pointer is
 * unusable afterward.
 */
using System;
using System.Runtime.InteropServices;

namespace DorbeLix.Interop
{
	public static class Utils
	{
		private const string DllName = "dorbelix.dll";

		[DllImport(DllName, ExactSpelling = true)]
		private static extern void DORBELIX_freeWideString(IntPtr pString);

		public static string getStringFromIntPtr(IntPtr p) {
			var result = Marshal.PtrToStringAuto(p);
			DORBELIX_freeWideString(p);
			return result;
		}
	}

}
