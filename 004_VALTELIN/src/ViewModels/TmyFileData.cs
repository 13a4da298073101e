/*
 * Builds display values for one file: its name, padded with full-width spaces, and its size scaled
 * to MB, k or plain bytes. An empty file leaves both values unset.
 */
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VALTELIN.ViewModels
{
    /// <summary>
    /// tmyファイルに対応する情報のコレクションです
    /// </summary>
    public class TmyFileData : ReactivePropertyViewModelBase
    {
        /// <summary>
        /// サイズ判定に使用するタプル
        /// </summary>
        internal static IEnumerable<(int valueUnit, string tag)> ByteFormat()
        {
            // Order matters because First takes the first unit the length exceeds, so the largest
            // unit must come first. The -1 entry matches every positive length, and Math.Abs turns
            // it into a divisor of 1.
            yield return (valueUnit: (int)Math.Pow(1024, 2), tag: "MB");
            yield return (valueUnit: 1024, tag: "k");
            yield return (valueUnit: -1, tag: "");
        }

        /// <summary>
        /// tmyファイルに対応する情報のコレクションです
        /// </summary>
        /// <param name="tmyFilePath"></param>
        public TmyFileData(string tmyFilePath)
        {
            var tmyFileInfo = new FileInfo(tmyFilePath);
            if (tmyFileInfo.Length == 0)
            {
                // An empty file returns here, so ファイル名 stays null, サイズ stays null and ファイル名 is
                // never registered for disposal.
                return;
            }

            // For example, 5,000,000 bytes exceeds 1,048,576, and integer division gives "4MB". A
            // 500-byte file falls through to -1 and gives "500".
            var format = TmyFileData.ByteFormat().First(unit => tmyFileInfo.Length > unit.valueUnit);
            this.ファイル名.Value = "　 " + tmyFileInfo.Name;
            this.サイズ = $"{tmyFileInfo.Length / Math.Abs(format.valueUnit)}{format.tag}";

            ファイル名.AddTo(this.m_DisposableProperties);
        }

        /// <summary>
        /// ファイル名
        /// </summary>
        public ReactiveProperty<string> ファイル名 { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// サイズ
        /// </summary>
        public string サイズ { get; }
    }
}
