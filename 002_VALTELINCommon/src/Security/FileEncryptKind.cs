/*
 * Names three kinds with fixed values -1, 0 and 1; Normal is the zero default.
 */
namespace VALTELIN.Common.Security
{
	public enum FileEncryptKind
	{
		Old = -1,
		Normal = 0,
		Encryption = 1,
	}
}
