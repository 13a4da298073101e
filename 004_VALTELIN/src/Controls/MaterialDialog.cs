/*
 * Base control for dialogs shown inside a DialogHost. Host holds the host the dialog is displayed
 * in, and CloseDialogAsync closes that host when an action message asks for it.
 */
using MaterialDesignThemes.Wpf;
using System.Threading.Tasks;
using System.Windows.Controls;
using VALTELIN.Models;

namespace VALTELIN.Controls
{
    /// <summary>
    /// メイン画面の DialogHost に表示するダイアログの基底クラス。
    /// </summary>
    public class MaterialDialog : UserControl
    {
        /// <summary>
        /// 表示中のダイアログホスト（表示していなければ null）。
        /// </summary>
        public DialogHost Host { get; set; }

        /// <summary>
        /// ダイアログを閉じるメッセージを受けたら、ホストを閉じます。
        /// </summary>
        /// <param name="message">アクションメッセージ</param>
        public Task CloseDialogAsync(ActionMessage<DialogId> message)
        {
            // Any other dialog id, or a null Host, is ignored. The returned task is always already
            // completed.
            if (message.Argument == DialogId.Close && this.Host != null)
            {
                this.Host.IsOpen = false;
            }
            return Task.CompletedTask;
        }
    }
}
