using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Tigger = WinClient.Tiger.Tigger;

namespace WinClient.View;

/// <summary>
/// Логика взаимодействия для CommandLineHelpWindow.xaml
/// </summary>
public partial class CommandLineHelpWindow : INotifyPropertyChanged
{
    private string _body;

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string Body
    {
        get => _body;
        set
        {
            _body = value;
            OnPropertyChanged();
        }
    }

    public CommandLineHelpWindow()
    {
        InitializeComponent();

        LoadBody();
    }

    #region fields

    private readonly Tigger _tigger = Common.ApplicationDataManager.Instance.GetCurrentClassTigger();

    #endregion

    private void LoadBody()
    {
        try
        {
            Body = ARM.Properties.Resources.HelpBody ?? string.Empty;
        }
        catch (Exception e)
        {
            _tigger.Error(e);
            Body = string.Empty;
        }

        if (string.IsNullOrEmpty(Body))
        {
            Close();
        }
    }

    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }
}
