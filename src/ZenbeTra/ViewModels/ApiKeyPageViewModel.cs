/*
 * Drives the key-entry page. Three commands open provider pages through the shell, and
 * ContinueCommand reads the key from the clipboard through the configuration service. It always
 * shows the service's message and passes a usable key to the continuation callback.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using ZenbeTra.Models;
using ZenbeTra.Services;

namespace ZenbeTra.ViewModels;

public sealed class ApiKeyPageViewModel : ObservableObject
{
    private readonly IDeepSeekConfigurationService _deepSeek;
    private readonly Action<string> _continue;
    private string _statusMessage = "";

    public ApiKeyPageViewModel(IDeepSeekConfigurationService deepSeek, Action<string> continueConfiguration)
    {
        _deepSeek = deepSeek;
        _continue = continueConfiguration;
        // A new DeepSeekProvider is created on each click only to read the address it exposes.
        OpenWebsiteCommand = new RelayCommand(() => OpenWebsite(new DeepSeekProvider().OfficialWebsite));
        OpenBalanceCommand = new RelayCommand(() => OpenWebsite(new DeepSeekProvider().BalanceWebsite));
        OpenKeyCommand = new RelayCommand(() => OpenWebsite(new DeepSeekProvider().ApiKeyWebsite));
        ContinueCommand = new RelayCommand(ReadClipboardAndContinue);
    }

    public ICommand OpenWebsiteCommand { get; }
    public ICommand OpenBalanceCommand { get; }
    public ICommand OpenKeyCommand { get; }
    public ICommand ContinueCommand { get; }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    private void ReadClipboardAndContinue()
    {
        ClipboardKeyResult result = _deepSeek.ReadKeyFromClipboard();
        StatusMessage = result.Message;
        // The message is shown in every case, but the flow advances only when the result is valid
        // and actually carries a key; otherwise the page stays where it is.
        if (result.IsValid && result.Key is not null) _continue(result.Key);
    }

    private static void OpenWebsite(string address)
    {
        // UseShellExecute lets the OS open the address with its default handler; any failure is
        // caught and turned into an information box, so the command never throws.
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
        catch { MessageBox.Show("暂时无法打开DeepSeek官网。请检查网络后重试。", "星帆AI", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
}
