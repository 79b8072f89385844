/*
 * Native result codes returned by the integer wrapper methods.
 */
namespace DorbeLix.Interop
{
	public class Types
	{
		public const int DORBELIX_FAILED = -1;
		public const int DORBELIX_OK = 0;
		public const int DORBELIX_INVALID_LANGUAGEID = 20;
	}
}
