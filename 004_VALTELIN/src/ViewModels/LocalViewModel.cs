/*
 * Holds the selected local file entry and a play command that can run only while an entry is
 * selected. No execute handler is attached here.
 */
using VALTELIN.Models;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System.Reactive.Linq;

namespace VALTELIN.ViewModels
{
	/// <summary>
	/// ローカルパソコンに保存してあるものを再生 モット君の動画サーチに画面を使われています
	/// </summary>
	public class LocalViewModel : ReactivePropertyViewModelBase
	{
		/// <summary>
		/// 再生するTmyファイルの名前です
		/// </summary>
		public ReactiveProperty<TmyFileData> SelectedTmy { get; set;} = new ReactiveProperty<TmyFileData>();

		/// <summary>
		/// 再生ボタンをsubscribeし動画を再生します
		/// </summary>
		public AsyncReactiveCommand PlayCommand { get; }
		/// <summary>
		/// ViewModelの初期化
		/// </summary>
		public LocalViewModel()
		{
			this.SelectedTmy.AddTo(this.m_DisposableProperties);
			// A null selection maps to false, and that stream drives the command's CanExecute.
			this.PlayCommand = this.SelectedTmy.Select(tmy => tmy != null)
				.ToAsyncReactiveCommand()
				.AddTo(this.m_DisposableProperties);
		}
	}
}
