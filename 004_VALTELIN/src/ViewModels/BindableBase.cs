using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VALTELIN.ViewModels
{
    /// <summary>
    /// プロパティ変更通知を行うViewModelの基底クラスです。
    /// </summary>
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 値が変わった場合に設定して変更を通知します
        /// </summary>
        /// <returns>値が変わったか</returns>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // The default comparer uses reference equality for classes that do not override
            // Equals. An equal value raises no notification and returns false.
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// プロパティの変更を通知します
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is read once, so an unsubscribe between the check and the call cannot
            // cause a null call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
