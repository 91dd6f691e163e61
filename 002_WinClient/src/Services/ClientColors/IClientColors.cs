/*
 * Gives a SolidColorBrush for a colour given by name.
 */
using System.Windows.Media;

namespace WinClient.Services.ClientColors;

public interface IClientColors
{
    SolidColorBrush GetByName(string colorName);
}
