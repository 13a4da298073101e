// Stand-in for Extended.Wpf.Toolkit (Xceed.Wpf.Toolkit.MaskedTextBox), which no package registry here serves.
// A TextBox whose IsMaskCompleted tells whether its text fills Mask (System.ComponentModel.MaskedTextProvider);
// it does not keep the user from typing outside the mask.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class MaskedTextBox : TextBox
    {
        public static readonly DependencyProperty MaskProperty =
            DependencyProperty.Register(nameof(Mask), typeof(string), typeof(MaskedTextBox), new PropertyMetadata(null));

        public MaskedTextBox()
        {
        }

        public string Mask
        {
            get => (string)GetValue(MaskProperty);
            set => SetValue(MaskProperty, value);
        }

        public bool IsMaskCompleted
        {
            get
            {
                if (string.IsNullOrEmpty(Mask))
                {
                    return false;
                }
                var provider = new MaskedTextProvider(Mask);
                return provider.Set(Text ?? string.Empty) && provider.MaskCompleted;
            }
        }
    }
}
