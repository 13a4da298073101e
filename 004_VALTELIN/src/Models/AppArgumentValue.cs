/*
 * Holds the parsed options; -E or --ExternalControl sets ExternalControl, which otherwise stays
 * false.
 */
using CommandLine;


namespace VALTELIN.Models
{
    public class AppArgumentValue
    {
        /// <summary>
        /// 外部(運行管理ソフト)から制御するかどうか取得します。
        /// </summary>
        [Option('E', "ExternalControl", HelpText = "外部(運行管理ソフト)から制御します。")]
        public bool ExternalControl { get; set; } = false;
    }
}
