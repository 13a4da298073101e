// Stand-in for the outside licence check library (VALTELIN.CheckPID), which can't be had here.
// A licence stand-in: it knows no key and always refuses, so the licence check stays in force.
namespace VALTELIN.CheckPID
{
    public static class CustomCheckPID
    {
        /// <summary>
        /// フルインストールキーがインストール済みかどうか。スタンドインは常に false。
        /// </summary>
        public static bool IsFullInstallationKeyInstalled() => false;

        /// <summary>
        /// インストールキー（XXXX-XXXX-XXXX-XXXX）を検証する。スタンドインは常に false。
        /// </summary>
        public static bool ValidateAsInstallationKey(string key) => false;
    }
}
