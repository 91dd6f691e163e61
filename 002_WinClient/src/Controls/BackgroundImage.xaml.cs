using System.Windows;
using System.Windows.Controls;

namespace WinClient.Controls;
/// <summary>
/// Interaction logic for BackgroundImage.xaml
/// </summary>
public partial class BackgroundImage
{
    public BackgroundImage()
    {
        InitializeComponent();
    }
}
