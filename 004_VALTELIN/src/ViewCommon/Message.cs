/*
 * Implements IMessage by showing message boxes over the MetroWindow given at construction, through
 * MetroWindowExtension.ShowMessage.
 */
using MahApps.Metro.Controls;
using VALTELIN.Extensions;
using VALTELIN.ViewModels;
using System.Windows;

namespace VALTELIN.ViewCommon
{
    public class Message : IMessage
    {
        private MetroWindow m_Window = null;

        /// <summary>
        /// A null window is allowed, and ShowMessage then shows a box with no owner.
        /// </summary>
        public Message(MetroWindow window)
        {
            this.m_Window = window;
        }

        public MessageBoxResult ShowMessage(string message, MessageBoxButton? button = null, MessageBoxImage image = MessageBoxImage.Error)
        {
            return this.m_Window.ShowMessage(message, button, image);
        }
    }
}
