/*
 * Holds one website address with a selection flag for binding in a list. The constructor sets the
 * initial selection without raising a notification.
 */
using System;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WinClient.Controls.SmartRoute.WebList;

[DebuggerDisplay("{Address} {IsSelected}")]
public class WebsiteListItem : ObservableObject
{
    private bool _isSelected;

    public WebsiteListItem(string address, bool isSelected)
    {
        Address = address;
        _isSelected = isSelected;
    }

    public string Address { get; }

    public bool CompareToAddress(string address)
    {
        if (string.IsNullOrEmpty(address))
        {
            return false;
        }

        // Compares exactly, ignoring only case, with no trimming or URL normalization, so
        // example.com/ and example.com differ.
        return string.Equals(address, Address, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skips the notification when the value is unchanged.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
