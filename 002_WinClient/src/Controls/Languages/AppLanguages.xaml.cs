/*
 * Code-behind that gives each instance of this control its own group name before its XAML loads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WinClient.Common;
using WinClient.Resources.Markup;

namespace WinClient.Controls.Languages
{
    public partial class AppLanguages : UserControl
    {
        public string GroupName { get; }

        public AppLanguages()
        {
            // A new GUID per instance keeps separate controls apart, and it is set before
            // InitializeComponent because the property raises no change notification.
            GroupName = Guid.NewGuid().ToString();
            InitializeComponent();
        }
    }
}
