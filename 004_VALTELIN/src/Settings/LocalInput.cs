/*
 * Serializable setting that holds only the folder last opened when importing.
 */
using VALTELIN.Common.Settings;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace VALTELIN.Settings
{
    [DataContract]
    internal class LocalInput
    {
        #region 取込時に最後に開いていたフォルダ

        [DataMember]
        [DefaultValue("")]
        public string LastFolder { get; set; }

        #endregion
    }
}
