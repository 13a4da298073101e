/*
 * Parses the process's command line into an AppArgumentValue when Parse is called. The outcome is
 * kept in static fields that other code reads afterwards. On success Value is assigned; on failure
 * Errors and a help text built from the same parse result are assigned instead, and
 * IsParseSuccessed reports which case occurred.
 */
using System.Collections.Generic;

using CommandLine;
using CommandLine.Text;


namespace VALTELIN.Models
{
    /// <summary>
    /// コマンドライン引数関連の機能を備えたクラスです。
    /// </summary>
    public class AppArgument
    {
        /// <summary>
        /// 最後にコマンドライン引数を解析した結果を表す値です。
        /// 解析に失敗した場合は null となります。
        /// </summary>
        public static AppArgumentValue Value;

        /// <summary>
        /// 最後にコマンドライン引数を解析した際のエラー情報が
        /// 格納された <see cref="IEnumerable{Error}"/> 型の値です。
        /// エラーが無ければ、null になります。
        /// </summary>
        public static IEnumerable<Error> Errors;

        /// <summary>
        /// ヘルプメッセージを取得します。
        /// ヘルプメッセージは、最後にコマンドライン引数を解析した際に
        /// エラーが発生した場合にのみインスタンスが生成されます。
        /// </summary>
        public static HelpText HelpText;

        /// <summary>
        /// 最後に行ったコマンドライン引数の解析が
        /// 成功（失敗）したかどうかを返します。
        /// </summary>
        public static bool IsParseSuccessed => Value != null;

        /// <summary>
        /// コマンドライン引数の解析を行います。
        /// </summary>
        public static void Parse()
        {
            // With HelpWriter set to null the parser writes nothing itself, so any help output is
            // left to the HelpText stored below.
            using (var parser = new Parser(setting => setting.HelpWriter = null))
            {
                var parseResult = parser.ParseArguments<AppArgumentValue>(System.Environment.GetCommandLineArgs());
                // Only one of the two callbacks runs for a given parse result, so a single call
                // assigns either Value or the error fields.
                parseResult.WithParsed(value => Value = value);
                parseResult.WithNotParsed(errors =>
                {
                    Errors = errors;
                    // The help text leaves out the automatic help and version entries and is laid
                    // out for 80 columns; examples pass through unchanged.
                    HelpText = HelpText.AutoBuild(parseResult,
                        helpText =>
                        {
                            helpText.AutoHelp = false;
                            helpText.AutoVersion = false;
                            return helpText;
                        },
                        example => example,
                        false, 80);
                });
            }
        }
    }
}
