/*
 * Extends the Xceed date-time spinner so that typed and pasted text may hold only digits, '/', ':'
 * and spaces, and turns off the input method on focus. When UpdateValueOnTextChanged is true, an
 * edit that parses as a date is committed to Value at once and the caret is kept in place. After a
 * value change, the date-time part the user had selected is restored.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VALTELIN.Controls
{
    public class DateTimeUpDown : Xceed.Wpf.Toolkit.DateTimeUpDown
    {
        /// <summary>
        /// テキスト変更時のフラグ。
        /// </summary>
        public static readonly DependencyProperty UpdateValueOnTextChangedProperty =
            DependencyProperty.Register(nameof(UpdateValueOnTextChanged), typeof(bool), typeof(DateTimeUpDown), new PropertyMetadata(false));

        /// <summary>
        /// テキスト入力値の正規表現。
        /// </summary>

        private static Regex m_InvalidCharRegularExp;

        /// <summary>
        /// テキスト変更時に検証成功の場合、Valueプロパティの更新フラグ。true:更新します,false:更新しません。
        /// </summary>
        [Description("テキスト変更時に検証成功の場合、Valueプロパティの更新フラグ。true:更新します,false:更新しません。")]
        public bool UpdateValueOnTextChanged {
            get => (bool)GetValue(UpdateValueOnTextChangedProperty);
            set => SetValue(UpdateValueOnTextChangedProperty, value);
        }

        /// <summary>
        /// 入力値検証の正規表現。
        /// </summary>
        private static Regex InvalidCharRegularExp
        {
            get
            {
                // Created on first use and then shared by every instance. The pattern matches any
                // single character other than a digit, '/', ':' or space, so IsMatch is true if
                // the text holds at least one such character; for example, "12:3a" matches because
                // of 'a'.
                m_InvalidCharRegularExp = m_InvalidCharRegularExp ?? new Regex(@"[^0-9/: ]");
                return m_InvalidCharRegularExp;
            }
        }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public DateTimeUpDown()
        {
            // ＩＭＥチェック
            // @see http://stackoverflow.com/questions/3193186/wpf-textbox-input-only-numeric
            GotFocus += DateTimeUpDown_GotFocus;

            // Pasting does not raise PreviewTextInput, so pasted text is filtered here with the
            // same pattern.
            DataObject.AddPastingHandler(this, DateTimeUpDown_Pasting);
        }

        private void DateTimeUpDown_GotFocus(object sender, RoutedEventArgs e)
        {
            InputMethod.SetIsInputMethodEnabled(TextBox, false);
            // When focus lands on the Other or Year part, the active part moves to Second; any
            // other part is kept.
            if (CurrentDateTimePart == Xceed.Wpf.Toolkit.DateTimePart.Other
                || CurrentDateTimePart == Xceed.Wpf.Toolkit.DateTimePart.Year)
            {
                CurrentDateTimePart = Xceed.Wpf.Toolkit.DateTimePart.Second;
            }


            if(e.OriginalSource is System.Windows.Controls.Primitives.RepeatButton)
            {
                TextBox.Focus();
            }
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // A single disallowed character rejects the whole input chunk.
            if (InvalidCharRegularExp.IsMatch(e.Text))
            {
                e.Handled = true;
            }
            else
            {
                base.OnPreviewTextInput(e);
            }
        }

        private void DateTimeUpDown_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            var dataObject = e.DataObject;
            // Clipboard data that is not a string gives null, and like empty text it is let
            // through.
            var stringData = dataObject.GetData(typeof(string)) as string;
            if (!string.IsNullOrEmpty(stringData)
                && InvalidCharRegularExp.IsMatch(stringData))
            {
                e.CancelCommand();
                e.Handled = true;
            }
        }

        protected override void OnTextChanged(string previousValue, string currentValue)
        {
            // Read before the base call so that the caret position of the user's edit is still
            // known for the correction below.
            var beforeCaretIndex = TextBox?.CaretIndex;
            base.OnTextChanged(previousValue, currentValue);

            // Commits only for user edits (keyboard focus inside the control), with no validation
            // error and text that DateTime.TryParse accepts under the current culture.
            if (UpdateValueOnTextChanged
                && IsKeyboardFocusWithin
                && currentValue != null
                && !Validation.GetHasError(this)
                && DateTime.TryParse(currentValue, out var _))
            {
                SyncTextAndValueProperties(true, Text);
                // If committing left a selection, the selection is cleared and the caret is
                // shifted by the change in length: caret 10, previous length 18 and current length
                // 19 give caret 11.
                if (TextBox.SelectionLength > 0)
                {
                    TextBox.SelectionLength = 0;
                    TextBox.CaretIndex = beforeCaretIndex.Value
                        + (currentValue?.Length ?? 0) - (previousValue?.Length ?? 0);
                }
            }
        }

        protected override void OnValueChanged(DateTime? oldValue, DateTime? newValue)
        {
            var beforeValue = CurrentDateTimePart;
            base.OnValueChanged(oldValue, newValue);
            // If the base call changed the selected part, the previous part is put back unless it
            // was Other.
            if(CurrentDateTimePart != beforeValue)
                if(beforeValue != Xceed.Wpf.Toolkit.DateTimePart.Other)
                    CurrentDateTimePart = beforeValue;
        }
    }
}
