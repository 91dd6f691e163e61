namespace WinClient.Common.Enums;

/// <summary>
/// Where the main window opens: by the system tray (also named SysTray) or centred.
/// </summary>
public enum GuiWindowStyle
{
    Tray = 0,
    SysTray = Tray,
    Center = 1
}
