/*
 * The setup window binds to itself. InstallCommand runs InstallationService.InstallAsync, copies
 * each progress callback into the Progress and Status properties, then tries to launch the
 * installed program and closes. On failure the window stays open and shows either the
 * InstallationMessageException text unchanged or a generic warning.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace ZenbeTra.Setup;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private readonly InstallationService _installationService;
    private string _status = "点击“安装”即可开始。";
    private int _progress;
    private Visibility _progressVisibility = Visibility.Collapsed;

    public MainWindow(InstallationService installationService)
    {
        _installationService = installationService;
        InitializeComponent();
        // AsyncRelayCommand reports CanExecute false while an install runs, so a bound button is
        // disabled and a second click cannot start an overlapping install.
        InstallCommand = new AsyncRelayCommand(InstallAsync);
        CancelCommand = new RelayCommand(Close);
        // DataContext is assigned after the commands exist, because these get-only properties
        // raise no change notification for the bindings to pick up later.
        DataContext = this;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public ICommand InstallCommand { get; }
    public ICommand CancelCommand { get; }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public int Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    public Visibility ProgressVisibility
    {
        get => _progressVisibility;
        private set => Set(ref _progressVisibility, value);
    }

    private async Task InstallAsync()
    {
        try
        {
            ProgressVisibility = Visibility.Visible;
            await _installationService.InstallAsync((value, message) =>
            {
                Progress = value;
                Status = message;
            });
            Status = "安装完成，正在打开 Codex安装助手…";
            Progress = 100;
            var message = "安装成功。以后可通过桌面图标打开。";
            // A failed launch still counts as a successful install; only the message shown to the
            // user changes.
            try
            {
                _installationService.StartInstalledApplication();
            }
            catch
            {
                message = "安装成功，但没能自动打开助手。请从桌面图标打开。";
            }
            System.Windows.MessageBox.Show(message, "示例工作室",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            Close();
        }
        catch (InstallationMessageException exception)
        {
            ProgressVisibility = Visibility.Collapsed;
            Status = exception.Message;
            System.Windows.MessageBox.Show(exception.Message, "示例工作室",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch
        {
            ProgressVisibility = Visibility.Collapsed;
            Status = "安装暂时没有完成。";
            System.Windows.MessageBox.Show("安装没有完成。请关闭助手后再试一次；如果仍失败，请把这个提示截图发给我们。", "示例工作室",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// PropertyChanged is raised on every assignment, even when the value is unchanged;
    /// CallerMemberName supplies the calling property's name.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
