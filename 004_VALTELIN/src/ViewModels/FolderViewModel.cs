/*
 * Holds the video chosen in a folder list and a play command that can run only while a video is
 * selected. No handler is attached here, so the subscriber decides what playing does. IsFileBackup
 * is a bindable flag that starts false.
 */
using VALTELIN.Models;
using VALTELIN.Properties;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System.Reactive.Linq;

namespace VALTELIN.ViewModels
{
    /// <summary>
    /// Folder再生ビューモデルです　モット君の動画サーチに使われています
    /// </summary>
    public class FolderViewModel : ReactivePropertyViewModelBase
    {
		public ReactiveProperty<VideoFileData> SelectedVideo { get; set; } = new ReactiveProperty<VideoFileData>();
		/// <summary>
		/// 再生ボタンをsubscribeし動画を再生する
		/// </summary>
		public AsyncReactiveCommand PlayCommand { get; }

		/// <summary>
		/// SDカードから再生したとき、ファイルをバックアップフォルダにバックアップするかどうか
		/// </summary>
		public ReactiveProperty<bool> IsFileBackup { get; set; }
			= new ReactiveProperty<bool>(false);
		/// <summary>
		/// ViewModelの初期化
		/// </summary>
		public FolderViewModel()
		{
			this.SelectedVideo.AddTo(this.m_DisposableProperties);
			this.IsFileBackup.AddTo(this.m_DisposableProperties);
			// Each selection change becomes a null check, and ToAsyncReactiveCommand uses that
			// stream as CanExecute. Clearing the selection disables play.
			this.PlayCommand = this.SelectedVideo
				.Select(video => video != null)
				.ToAsyncReactiveCommand()
				.AddTo(this.m_DisposableProperties);
		}
	}
}
