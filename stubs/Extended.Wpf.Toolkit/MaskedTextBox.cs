// Stand-in for Extended.Wpf.Toolkit (Xceed.Wpf.Toolkit.MaskedTextBox), which no package registry here serves.
// A plain TextBox: the app sets no Mask, so there is no mask to fill and IsMaskCompleted stays false.
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class MaskedTextBox : TextBox
    {
        public bool IsMaskCompleted => false;
    }
}
