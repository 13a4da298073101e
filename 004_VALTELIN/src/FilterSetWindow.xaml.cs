/*
 * Lets the user pick one of three values, 0, 1 or 2, for the shared setting
 * AppSettings.FileInput.Filter1. On load, the stored value checks the matching control. OK writes
 * the checked control's value back and closes with DialogResult true. Cancel closes with false and
 * leaves the setting as it was.
 */
namespace VALTELIN
{
    using VALTELIN.Settings;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// FilterSetWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class FilterSetWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FilterSetWindow()
        {
            // 初期化メソッド
            InitializeComponent();
        }

        /// <summary>
        /// ロードイベント
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void FilterSetWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // フィルタの設定をもとに画面の各ラジオボタンを設定する
            if (AppSettings.FileInput.Filter1 == 0)
            {
                // A stored value other than 0, 1 or 2 matches none of these tests, so no control
                // starts checked.
                this.FilterCheck1.IsChecked = true;
            }

            if (AppSettings.FileInput.Filter1 == 1)
            {
                this.FilterCheck2.IsChecked = true;
            }

            if (AppSettings.FileInput.Filter1 == 2)
            {
                this.FilterCheck3.IsChecked = true;
            }
        }

        /// <summary>
        /// ボタンクリック
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // フィルタの値を設定
            if (this.FilterCheck1.IsChecked == true)
            {
                // If none of the three controls is checked, none of these assignments runs and
                // Filter1 keeps its previous value.
                AppSettings.FileInput.Filter1 = 0;
            }

            if (this.FilterCheck2.IsChecked == true)
            {
                AppSettings.FileInput.Filter1 = 1;
            }

            if (this.FilterCheck3.IsChecked == true)
            {
                // Each test stands alone, so if several controls were checked, the later one would
                // win.
                AppSettings.FileInput.Filter1 = 2;
            }

            // OKボタンを押したときにウインドウを閉じる
            this.DialogResult = true;
        }

        /// <summary>
        /// キャンセルクリック
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Closing with false writes nothing back, so any choice made on screen is discarded.
            this.DialogResult = false;
        }
    }
}
