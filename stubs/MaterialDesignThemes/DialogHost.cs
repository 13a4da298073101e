// Stand-in for MaterialDesignThemes.Wpf.DialogHost, which no package registry here serves.
// Show(...) puts the content into the loaded DialogHost whose Identifier matches and shows it over the host's
// own Content until the dialog is closed (IsOpen = false); the returned task then completes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogOpenedEventArgs : RoutedEventArgs
    {
        public DialogOpenedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
    }

    public class DialogClosingEventArgs : RoutedEventArgs
    {
        public DialogClosingEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
    }

    public class DialogHost : ContentControl
    {
        private static readonly List<DialogHost> LoadedInstances = new List<DialogHost>();

        public static readonly RoutedEvent DialogOpenedEvent =
            EventManager.RegisterRoutedEvent("DialogOpened", RoutingStrategy.Bubble, typeof(DialogOpenedEventHandler), typeof(DialogHost));

        public static readonly RoutedEvent DialogClosingEvent =
            EventManager.RegisterRoutedEvent("DialogClosing", RoutingStrategy.Bubble, typeof(DialogClosingEventHandler), typeof(DialogHost));

        public static readonly DependencyProperty IdentifierProperty =
            DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty DialogContentProperty =
            DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

        private TaskCompletionSource<object> m_Session;
        private DialogClosingEventHandler m_ClosingHandler;

        static DialogHost()
        {
            // The host's own Content, with the dialog content laid over it while IsOpen.
            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var overlay = new FrameworkElementFactory(typeof(Border));
            overlay.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
            overlay.SetBinding(VisibilityProperty, new Binding(nameof(IsOpen))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter(),
            });
            var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            dialog.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            dialog.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(DialogContent)) { RelativeSource = RelativeSource.TemplatedParent });
            overlay.AppendChild(dialog);
            root.AppendChild(overlay);
            TemplateProperty.OverrideMetadata(typeof(DialogHost),
                new FrameworkPropertyMetadata(new ControlTemplate(typeof(DialogHost)) { VisualTree = root }));
        }

        public DialogHost()
        {
            Loaded += (sender, e) => { if (!LoadedInstances.Contains(this)) LoadedInstances.Add(this); };
            Unloaded += (sender, e) => LoadedInstances.Remove(this);
        }

        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public static Task<object> Show(object content, object dialogIdentifier,
            DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            var host = LoadedInstances.FirstOrDefault(h => Equals(h.Identifier, dialogIdentifier))
                ?? throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'.");
            if (host.IsOpen)
            {
                throw new InvalidOperationException("DialogHost is already open.");
            }
            host.m_Session = new TaskCompletionSource<object>();
            host.m_ClosingHandler = closingEventHandler;
            host.DialogContent = content;
            host.IsOpen = true;
            openedEventHandler?.Invoke(host, new DialogOpenedEventArgs(DialogOpenedEvent, host));
            return host.m_Session.Task;
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = (DialogHost)d;
            if ((bool)e.NewValue || host.m_Session == null)
            {
                return;
            }
            var session = host.m_Session;
            host.m_Session = null;
            host.m_ClosingHandler?.Invoke(host, new DialogClosingEventArgs(DialogClosingEvent, host));
            host.m_ClosingHandler = null;
            host.DialogContent = null;
            session.SetResult(null);
        }
    }
}
