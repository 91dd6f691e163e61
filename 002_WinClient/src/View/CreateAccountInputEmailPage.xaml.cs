/*
 * Page where the user enters the email for a new account, sharing the create-account view model
 * with the other sign-up pages. Pastes into EmailTextBox are intercepted by a handler that is
 * attached on load and detached on unload. The handler strips whitespace from the clipboard text
 * and splices it in at the caret itself. It then always cancels the built-in paste.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NLog;
using WinClient.Extensions;
using WinClient.Helpers;
using WinClient.ViewModel;

namespace WinClient.View;

public partial class CreateAccountInputEmailPage : Page
{
    private readonly Logger _logger = Common.ApplicationDataManager.Instance.GetCurrentClassLogger();

    public CreateAccountInputEmailPage()
    {
        DataContext = ViewModelLocator.CreateAccountViewModel;

        InitializeComponent();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        DataObject.AddPastingHandler(EmailTextBox, EmailPaste);
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        DataObject.RemovePastingHandler(EmailTextBox, EmailPaste);
    }

    private void EmailPaste(object sender, DataObjectPastingEventArgs args)
    {
        try
        {
            if (args == null || args.DataObject == null)
            {
                return;
            }

            var rawString = args.DataObject.GetString();

            // Empty text and strings of 1024 characters or more are dropped, and the finally block
            // still cancels the paste, so nothing is inserted.
            if (string.IsNullOrEmpty(rawString) == false &&
                rawString.Length < 1024)
            {
                var result = rawString.ContainsWhiteSpace() ? rawString.RemoveWhitespace() : rawString;

                var selectionStart = EmailTextBox.SelectionStart;

                int selectionLength = EmailTextBox.SelectionLength, cursorPosition = EmailTextBox.CaretIndex;

                // The selected range is removed first, then the cleaned text is inserted at the
                // caret of the remaining text. Example with no selection: text "ab", caret 1,
                // pasting "x y" gives "axyb", with the caret moved to 3.
                var currentContent = EmailTextBox.Text.Substring(0, selectionStart);

                currentContent += EmailTextBox.Text.Substring(selectionStart + selectionLength);

                var currentAndPaste = currentContent.Substring(0, EmailTextBox.CaretIndex) + result;

                currentAndPaste += currentContent.Substring(cursorPosition);

                EmailTextBox.Text = currentAndPaste;

                EmailTextBox.CaretIndex = cursorPosition + result.Length;
            }
        }
        catch (Exception ex)
        {
            // A failure while splicing is logged, and the paste is still cancelled below.
            _logger.Error(ex);
        }
        finally
        {
            if (args != null)
            {
                args.CancelCommand();

                args.Handled = true;
            }
        }
    }
}
