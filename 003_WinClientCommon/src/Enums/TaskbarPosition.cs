/*
 * The screen edge the taskbar sits on, or Unknown when it is not determined.
 */
namespace WinClient.Common.Enums;

public enum TaskbarPosition
{
    Unknown,
    Left,
    Top,
    Right,
    Bottom
}
