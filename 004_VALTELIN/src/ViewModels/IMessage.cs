using System.Windows;

namespace VALTELIN.ViewModels
{
    /// <summary>
    /// ViewModelからViewへメッセージ表示を中継します。
    /// </summary>
    public interface IMessage
    {
        MessageBoxResult ShowMessage(string message, MessageBoxButton? button = null, MessageBoxImage image = MessageBoxImage.Error);
    }
}
