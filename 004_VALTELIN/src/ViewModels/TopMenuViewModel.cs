using VALTELIN.Models;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace VALTELIN.ViewModels
{
    /// <summary>
    /// メイン画面上部メニューのViewModelです。
    /// </summary>
    public class TopMenuViewModel : ReactivePropertyViewModelBase
    {
        /// <summary>
        /// 運転挙動解析レポート作成ダイアログのViewModel
        /// </summary>
        public BehaviorReportViewModel BehaviorReportViewModel { get; }

        /// <summary>
        /// 運転挙動解析レポート作成ダイアログを開く Command
        /// </summary>
        public AsyncReactiveCommand ShowBehaviorReportCommand { get; }

        /// <summary>
        /// ViewModelの初期化
        /// </summary>
        public TopMenuViewModel()
        {
            this.BehaviorReportViewModel = new BehaviorReportViewModel().AddTo(this.m_DisposableProperties);

            // MainWindow.ShowDialogAsync がメッセージを受けてダイアログを開きます。
            this.ShowBehaviorReportCommand = new AsyncReactiveCommand().AddTo(this.m_DisposableProperties);
            this.ShowBehaviorReportCommand.Subscribe(() => this.SendActionMessageAsync(DialogId.BehaviorReport));
        }
    }
}
