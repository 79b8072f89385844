namespace LangID2.Interop
{
	/// <summary>
	/// A language ID in the full form that the native calls take and return, such as "de-DE".
	/// </summary>
	public class LanguageID
	{
		public LanguageID(string sID) {
			FullID = sID;
		}

		public string FullID { get; }
	}
}
