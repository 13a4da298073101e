/*
 * Helpers for MahApps MetroWindow dialogs: a message box whose caption and default buttons follow
 * its icon, a modal show that turns any result other than true into OperationCanceledException,
 * and showing a MaterialDialog in a named DialogHost while the dialog holds that host.
 */
using MahApps.Metro.Controls;
using VALTELIN.Controls;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace VALTELIN.Extensions
{
    public static class MetroWindowExtension
    {
        /// <summary>
        /// With no button given, Question shows Yes/No and every other icon shows OK; a null window
        /// gives a box with no owner.
        /// </summary>
        public static MessageBoxResult ShowMessage(this MetroWindow @this, string message, MessageBoxButton? button = null, MessageBoxImage image = MessageBoxImage.Error)
        {
            // 定型処理
            button = button ?? (image == MessageBoxImage.Question ? MessageBoxButton.YesNo : MessageBoxButton.OK);

            // ウインドウタイトル文字列設定
            string caption = string.Empty;
            // Question, Information, Warning and Error each get their own caption; any other
            // value, such as None, leaves it empty.
            switch (image)
            {
                case MessageBoxImage.Question:
                    caption = "確認";
                    break;
                case MessageBoxImage.Information:
                    caption = "情報";
                    break;
                case MessageBoxImage.Warning:
                    caption = "警告";
                    break;
                case MessageBoxImage.Error:
                    caption = "エラー";
                    break;
            }

            // ユーザーへ通知する
            return @this != null
                ? MessageBox.Show(@this, message, caption, button.Value, image)
                : MessageBox.Show(message, caption, button.Value, image);
        }

        public static void ShowDialogWithCancel(this MetroWindow @this)
        {
            // ShowDialog gives null or false when the window closes without DialogResult true, and
            // both count as a cancel.
            if (!@this.ShowDialog().GetValueOrDefault())
            {
                throw new OperationCanceledException();
            }
        }

        public static async Task ShowMaterialDialogAsync(this MetroWindow @this, MaterialDialog dialog, string dialogHostId)
        {
            if (dialog == null)
            {
                return;
            }
            // The opened handler gives the dialog its DialogHost and the closing handler clears
            // it, so Host is set only while the dialog is shown; the await ends when the host
            // closes.
            await MaterialDesignThemes.Wpf.DialogHost.Show(dialog, dialogHostId,
                (sender, args) => { dialog.Host = args.Source as MaterialDesignThemes.Wpf.DialogHost; },
                (sender, args) => { dialog.Host = null; });
        }
    }
}
