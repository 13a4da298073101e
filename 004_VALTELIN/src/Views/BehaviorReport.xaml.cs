/*
 * Dialog window that binds to its view model and closes when the view model sends a DialogId
 * action message.
 */
using VALTELIN.Controls;
using VALTELIN.Models;
using VALTELIN.ViewModels;

namespace VALTELIN.Views
{
    /// <summary>
    /// 運転挙動解析レポート作成用ウィンドウです。
    /// </summary>
    public partial class BehaviorReport : MaterialDialog
    {
        public BehaviorReport(BehaviorReportViewModel viewModel)
        {
            // DataContext is set before InitializeComponent, so XAML bindings resolve against the
            // view model from the start.
            DataContext = viewModel;
            InitializeComponent();

            viewModel.MessageBroker.Subscribe<ActionMessage<DialogId>>(CloseDialogAsync);
        }
    }
}
