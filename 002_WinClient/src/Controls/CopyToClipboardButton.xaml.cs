/*
 * Copies a trimmed string to the clipboard when the inner copy button gets a left mouse press or
 * an Enter or Space key, and sets IsCopied when the copy succeeds. After a mouse copy, IsCopied
 * stays set until the pointer leaves the control. After a key copy, a one-second dispatcher timer
 * clears it, unless the pointer leaves first. Each change ends in SetFocus, which moves keyboard
 * focus to CompletedCopyButton or CopyToButton to match IsCopied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WinClient.Controls
{
    /// <summary>
    /// Виджет для копирования данных в буфер обмена
    /// </summary>
    public partial class CopyToClipboardButton : UserControl
    {
        public static readonly DependencyProperty TextToCopyProperty =
            DependencyProperty.Register(nameof(TextToCopy), typeof(string), typeof(CopyToClipboardButton),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IsCopiedProperty =
            DependencyProperty.Register(nameof(IsCopied), typeof(bool), typeof(CopyToClipboardButton),
                new PropertyMetadata(false));

        /// <summary>
        /// Created on the constructing thread, so its Tick runs on that dispatcher, the same thread
        /// as the input handlers.
        /// </summary>
        private readonly DispatcherTimer _undoPressTimer;

        private readonly object _lockObject = new object();

        public CopyToClipboardButton()
        {
            InitializeComponent();

            // The one-second interval sets how long a key-triggered copied state lasts before the
            // tick resets it.
            _undoPressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _undoPressTimer.Tick += UndoPressTimerOnTick;
        }

        /// <summary>
        /// Свойство для текста копирования
        /// </summary>
        public string TextToCopy
        {
            get => (string)GetValue(TextToCopyProperty);
            set => SetValue(TextToCopyProperty, value);
        }

        /// <summary>
        /// Флаг успешного копирования
        /// </summary>
        public bool IsCopied
        {
            get => (bool)GetValue(IsCopiedProperty);
            set => SetValue(IsCopiedProperty, value);
        }

        // The method copies the value of TextToCopy into the clipboard.
        private void CopyAction()
        {
            lock (_lockObject)
            {
                try
                {
                    //delete unnecessary spaces 
                    var text = TextToCopy?.Trim();
                    // Trimming turns "  abc  " into "abc". Whitespace-only or null text becomes
                    // empty, so nothing is copied and IsCopied keeps its old value.
                    if (!string.IsNullOrEmpty(text))
                    {
                        Clipboard.SetText(text);
                        IsCopied = true;
                    }

                    return;
                }
                catch
                {
                }
            }
        }

        private void CopyToButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CopyAction();
            // Runs after CopyAction, so a successful copy sends focus to CompletedCopyButton.
            SetFocus();
        }

        private void CopyToClipboardButton_MouseLeave(object sender, MouseEventArgs e)
        {
            lock (_undoPressTimer)
            {
                // Leaving cancels any pending key-triggered reset, because the reset is done right
                // here instead.
                if (_undoPressTimer.IsEnabled)
                {
                    _undoPressTimer.Stop();
                }
            }

            if (IsCopied)
            {
                // IsCopied is cleared before focus moves, so it lands on the "Copy" button again.
                IsCopied = false;
                SetFocus();
            }
        }

        private void CopyToButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                // CopyAction sets IsCopied only when the text reached the clipboard.
                CopyAction();

                lock (_undoPressTimer)
                {
                    // Only an idle timer is started, so extra presses while it runs leave the
                    // pending reset as it was scheduled.
                    if (!_undoPressTimer.IsEnabled)
                    {
                        _undoPressTimer.Start();
                    }
                }
            }
        }

        private void UndoPressTimerOnTick(object sender, EventArgs e)
        {
            lock (_undoPressTimer)
            {
                IsCopied = false;

                // Stopping inside the tick makes the timer one-shot: each start yields at most one
                // reset.
                _undoPressTimer.Stop();
                SetFocus();
            }
        }

        /// <summary>
        /// Reads IsCopied, so callers must update that flag before calling this method.
        /// </summary>
        private void SetFocus()
        {
            if (IsCopied)
            {
                CompletedCopyButton.Focus();
            }
            else
            {
                CopyToButton.Focus();
            }
        }
    }
}
