/*
 * Login window bound to the shared login view model, with its own paste handling for the username
 * box and the password control. Both handlers strip whitespace and ignore empty or oversized
 * clipboard text. The username box, and the visible password text box when shown, get the cleaned
 * text spliced in at the caret directly. For the masked password box, the cleaned text is put on
 * the clipboard and pasted again through the box, with m_modifiedPaste telling that nested paste
 * apart from the user's.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NLog;
using WinClient.Extensions;
using WinClient.Helpers;
using WinClient.Styles.Windows;
using WinClient.ViewModel;

namespace WinClient.View;

public partial class LoginWindow : AppWindow
{
    private readonly Logger _logger = Common.ApplicationDataManager.Instance.GetCurrentClassLogger();

    /// <summary>
    /// True only between the handler's own PasswordBox.Paste call and the nested pasting event it
    /// raises; that nested event resets it and lets the paste run unchanged.
    /// </summary>
    private bool m_modifiedPaste;

    public LoginWindow()
    {
        DataContext = ViewModelLocator.LoginViewModel;

        InitializeComponent();

        // Both handlers are attached here and detached in OnClosed, so they live for the window's
        // lifetime.
        DataObject.AddPastingHandler(LoginTextBox, UsernamePaste);
        DataObject.AddPastingHandler(PasswordBoxWithEye, PasswordPaste);
    }

    protected override void OnClosed(EventArgs e)
    {
        DataObject.RemovePastingHandler(LoginTextBox, UsernamePaste);

        DataObject.RemovePastingHandler(PasswordBoxWithEye, PasswordPaste);

        base.OnClosed(e);
    }

    private void UsernamePaste(object sender, DataObjectPastingEventArgs args)
    {
        try
        {
            if (args == null || args.DataObject == null)
            {
                return;
            }

            var rawString = args.DataObject.GetString();

            if (string.IsNullOrEmpty(rawString) == false &&
                rawString.Length < 1024)
            {
                var result = rawString.ContainsWhiteSpace() ? rawString.RemoveWhitespace() : rawString;

                var selectionStart = LoginTextBox.SelectionStart;

                int selectionLength = LoginTextBox.SelectionLength, cursorPosition = LoginTextBox.CaretIndex;

                var currentContent = LoginTextBox.Text.Substring(0, selectionStart);

                currentContent += LoginTextBox.Text.Substring(selectionStart + selectionLength);

                var currentAndPaste = currentContent.Substring(0, LoginTextBox.CaretIndex) + result;

                currentAndPaste += currentContent.Substring(cursorPosition);

                LoginTextBox.Text = currentAndPaste;

                LoginTextBox.CaretIndex = cursorPosition + result.Length;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
        finally
        {
            if (args != null)
            {
                // Cancelled even when the text was rejected, so raw clipboard content never
                // reaches the username box.
                args.CancelCommand();

                args.Handled = true;
            }
        }
    }

    private void PasswordPaste(object sender, DataObjectPastingEventArgs args)
    {
        try
        {
            if (args == null || args.DataObject == null)
            {
                return;
            }

            // With the eye checked, the password is edited in the plain PasswordBoxVisible text
            // box, so the same caret splice applies; the built-in paste is cancelled only when
            // text was inserted.
            if (PasswordBoxWithEye.PasswordEye.IsChecked == true)
            {
                var rawString = args.DataObject.GetString();

                if (string.IsNullOrEmpty(rawString) == false &&
                    rawString.Length < 1024)
                {
                    var result = rawString.ContainsWhiteSpace() ? rawString.RemoveWhitespace() : rawString;

                    var selectionStart = PasswordBoxWithEye.PasswordBoxVisible.SelectionStart;

                    int selectionLength = PasswordBoxWithEye.PasswordBoxVisible.SelectionLength,
                        cursorPosition = PasswordBoxWithEye.PasswordBoxVisible.CaretIndex;

                    var currentContent = PasswordBoxWithEye.PasswordBoxVisible.Text.Substring(0, selectionStart);

                    currentContent += PasswordBoxWithEye.PasswordBoxVisible.Text.Substring(selectionStart + selectionLength);

                    var currentAndPaste = currentContent.Substring(0, PasswordBoxWithEye.PasswordBoxVisible.CaretIndex) + result;

                    currentAndPaste += currentContent.Substring(cursorPosition);

                    PasswordBoxWithEye.PasswordBoxVisible.Text = currentAndPaste;

                    PasswordBoxWithEye.PasswordBoxVisible.CaretIndex = cursorPosition + result.Length;

                    args.CancelCommand();
                }
            }
            else
            {
                // First entry for a user paste: the flag is set before the Paste call below, so
                // the re-raised event takes the else branch.
                if (m_modifiedPaste == false)
                {
                    m_modifiedPaste = true;

                    var rawString = args.DataObject.GetString();

                    // The limit here rejects only text over 1024 characters; on rejection the flag
                    // is cleared and the built-in paste is not cancelled.
                    if (string.IsNullOrEmpty(rawString) || rawString.Length > 1024)
                    {
                        m_modifiedPaste = false;
                    }
                    else
                    {
                        var result = rawString.ContainsWhiteSpace() ? rawString.RemoveWhitespace() : rawString;

                        // The original paste is cancelled and the clipboard is overwritten with
                        // the cleaned text, kept after exit (copy true) and retried up to 10 times
                        // at 100 ms intervals while the clipboard is busy.
                        args.CancelCommand();

                        NativeMethods.UnlockClipboard();

                        System.Windows.Forms.Clipboard.SetDataObject(result, true, 10, 100);

                        PasswordBoxWithEye.PasswordBox.Paste();
                    }
                }
                else
                {
                    // Nested event from the Paste call above: the flag is cleared and the cleaned
                    // clipboard text is pasted as is.
                    m_modifiedPaste = false;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
        finally
        {
            if (args != null)
            {
                args.Handled = true;
            }
        }
    }
}
