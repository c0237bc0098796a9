/*
 * WPF window code-behind; the constructor only loads the XAML markup.
 */
using System.Windows;

namespace OneClickWork.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
    }
}
