using VALTELIN.Common.Extensions;
using VALTELIN.Properties;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Reactive.Linq;
using System.Windows;

namespace VALTELIN.ViewModels
{
    /// <summary>
    /// 書き出し範囲のViewModelです。
    /// </summary>
    public class SaveViewModel : ReactivePropertyViewModelBase
    {
        /// <summary>
        /// 範囲の更新中（入力値の検証メッセージを出さない）
        /// </summary>
        private bool m_IsUpdating;

        /// <summary>
        /// 書き出し開始日時
        /// </summary>
        public ReactiveProperty<DateTime> Start { get; }

        /// <summary>
        /// 書き出し終了日時
        /// </summary>
        public ReactiveProperty<DateTime> End { get; }

        /// <summary>
        /// 開始日時の下限（書き出し可能範囲の先頭）
        /// </summary>
        public ReactiveProperty<DateTime> MinStart { get; }

        /// <summary>
        /// 開始日時の上限（終了日時）
        /// </summary>
        public ReactiveProperty<DateTime> MaxStart { get; }

        /// <summary>
        /// 終了日時の下限（開始日時）
        /// </summary>
        public ReactiveProperty<DateTime> MinEnd { get; }

        /// <summary>
        /// 終了日時の上限（書き出し可能範囲の末尾）
        /// </summary>
        public ReactiveProperty<DateTime> MaxEnd { get; }

        /// <summary>
        /// 書き出し可能範囲の先頭
        /// </summary>
        public DateTime Min => this.MinStart.Value;

        /// <summary>
        /// 書き出し可能範囲の末尾
        /// </summary>
        public DateTime Max => this.MaxEnd.Value;

        /// <summary>
        /// 書き出し範囲が正しいかどうか（開始 ≦ 終了、かつ両方とも書き出し可能範囲内）
        /// </summary>
        public bool IsValid => this.ValidateStart(this.Start.Value) == null && this.ValidateEnd(this.End.Value) == null;

        /// <summary>
        /// ViewModelの初期化
        /// </summary>
        public SaveViewModel()
        {
            this.Start = new ReactiveProperty<DateTime>().AddTo(this.m_DisposableProperties);
            this.End = new ReactiveProperty<DateTime>().AddTo(this.m_DisposableProperties);
            this.MinStart = new ReactiveProperty<DateTime>().AddTo(this.m_DisposableProperties);
            this.MaxStart = new ReactiveProperty<DateTime>().AddTo(this.m_DisposableProperties);
            this.MinEnd = new ReactiveProperty<DateTime>().AddTo(this.m_DisposableProperties);
            this.MaxEnd = new ReactiveProperty<DateTime>().AddTo(this.m_DisposableProperties);

            // 開始と終了は互いの範囲の端になる
            this.Start.Subscribe(start => this.MinEnd.Value = start).AddTo(this.m_DisposableProperties);
            this.End.Subscribe(end => this.MaxStart.Value = end).AddTo(this.m_DisposableProperties);

            // 画面で入力された値が範囲を外れたら、画面（Message）に知らせる
            this.Start.Skip(1).Where(_ => !this.m_IsUpdating && this.Message != null).Select(this.ValidateStart).Where(error => error != null)
                .Subscribe(this.ShowValidationError).AddTo(this.m_DisposableProperties);
            this.End.Skip(1).Where(_ => !this.m_IsUpdating && this.Message != null).Select(this.ValidateEnd).Where(error => error != null)
                .Subscribe(this.ShowValidationError).AddTo(this.m_DisposableProperties);
        }

        /// <summary>
        /// 書き出し可能範囲を設定し、書き出し範囲をその全体にします。
        /// </summary>
        /// <param name="min">書き出し可能範囲の先頭</param>
        /// <param name="max">書き出し可能範囲の末尾</param>
        public void SetSaveRange(DateTime min, DateTime max)
        {
            this.Update(() =>
            {
                this.MinStart.Value = min;
                this.MaxEnd.Value = max;
                this.Start.Value = min;
                this.End.Value = max;
            });
        }

        /// <summary>
        /// 開始日時を移動します。範囲外の値は MinStart～MaxStart に収めます。
        /// </summary>
        /// <param name="start">開始日時</param>
        public void UpdateStart(DateTime start)
        {
            this.Update(() => this.Start.Value = start.CheckInRange(this.MinStart.Value, this.MaxStart.Value));
        }

        /// <summary>
        /// 終了日時を移動します。範囲外の値は MinEnd～MaxEnd に収めます。
        /// </summary>
        /// <param name="end">終了日時</param>
        public void UpdateEnd(DateTime end)
        {
            this.Update(() => this.End.Value = end.CheckInRange(this.MinEnd.Value, this.MaxEnd.Value));
        }

        /// <summary>
        /// 範囲を更新します（更新中は入力値の検証メッセージを出さない）。
        /// </summary>
        /// <param name="update">更新処理</param>
        private void Update(Action update)
        {
            this.m_IsUpdating = true;
            try
            {
                update();
            }
            finally
            {
                this.m_IsUpdating = false;
            }
        }

        /// <summary>
        /// 開始日時を検証します。
        /// </summary>
        /// <returns>正しければ null、誤りならそのメッセージ</returns>
        private string ValidateStart(DateTime start)
        {
            if (start < this.Min || start > this.Max)
            {
                return Messages.保存_検証失敗_書出可能範囲外;
            }
            return start > this.End.Value ? Messages.保存_検証失敗_開始時刻大小関係不当 : null;
        }

        /// <summary>
        /// 終了日時を検証します。
        /// </summary>
        /// <returns>正しければ null、誤りならそのメッセージ</returns>
        private string ValidateEnd(DateTime end)
        {
            if (end < this.Min || end > this.Max)
            {
                return Messages.保存_検証失敗_書出可能範囲外;
            }
            return end < this.Start.Value ? Messages.保存_検証失敗_終了時刻大小関係不当 : null;
        }

        /// <summary>
        /// 入力値の検証メッセージを画面に警告として表示します。
        /// </summary>
        private void ShowValidationError(string message)
        {
            this.Message.ShowMessage(message, image: MessageBoxImage.Warning);
        }
    }
}
