/*
 * Serializable settings for cutting and saving video: the last folder, the default begin and end
 * margins, the password for changing the cut format, a bitrate factor and the mosaic blur
 * roughness.
 */
using VALTELIN.Common.Settings;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace VALTELIN.Settings
{
    /// <summary>
    /// Only [DataMember] properties are serialized; DefaultValue attributes record the defaults but
    /// do not set them by themselves.
    /// </summary>
    [DataContract]
    internal class FileExport
    {
        #region 保存時のファイル / フォルダ選択ダイアログボックスで、最後に開いていたフォルダ

        [DataMember]
        [DefaultValue("")]
        public string LastFolder { get; set; }

        #endregion
        #region  既定 切出開始位置調整量

        [DataMember]
        [DefaultValue(10.0)]
        public double DefaultBeginMargin { get; set; }

        #endregion
        #region  既定 切出終了位置調整量

        [DataMember]
        [DefaultValue(60.0)]
        public double DefaultEndMargin { get; set; }

        #endregion

        #region  切出し形式変更 パスワード

        [DataMember]
        [DefaultValue("password")]
        public string SavePassword { get; set; }

        #endregion

        #region 秒あたりのフレームサイズ

        [DataMember]
        [DefaultValue(0.35)]
        public double BitPerPixcelForVideoBitrate { get; set; }

        #endregion

        #region モザイクぼかし荒さ

        [DataMember]
        [DefaultValue(10.0)]
        public double MosaicBlurRoughness { get; set; }

        #endregion

    }
}
