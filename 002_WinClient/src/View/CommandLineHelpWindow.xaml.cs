using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using NLog;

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

    private readonly Logger _logger = Common.ApplicationDataManager.Instance.GetCurrentClassLogger();

    #endregion

    private void LoadBody()
    {
        try
        {
            Body = ARM.Properties.Resources.HelpBody ?? string.Empty;
        }
        catch (Exception e)
        {
            _logger.Error(e);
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
