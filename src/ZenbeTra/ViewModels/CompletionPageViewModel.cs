/*
 * Backs the final page. It builds its own launch service, creating a system check service with a
 * file logger when none is supplied. StartCodexCommand reports success or failure only through
 * StatusMessage. ShowModesCommand falls back to the restart-check action when no mode callback is
 * given.
 */
using System.Windows.Input;
using ZenbeTra.Services;

namespace ZenbeTra.ViewModels;

public sealed class CompletionPageViewModel : ObservableObject
{
    private readonly CodexLaunchService _launcher;
    private string _statusMessage = "";

    public CompletionPageViewModel(Action restartCheck, ISystemCheck? systemCheck = null, Action? showModes = null)
    {
        FileAppLogger logger = new();
        _launcher = new CodexLaunchService(systemCheck ?? new ZenbeTra.Services.SystemCheckService(new ZenbeTra.Services.ProcessRunner(logger), logger), logger);
        RestartCheckCommand = new RelayCommand(restartCheck);
        StartCodexCommand = new AsyncRelayCommand(StartCodexAsync);
        ShowModesCommand = new RelayCommand(showModes ?? restartCheck);
    }

    public ICommand StartCodexCommand { get; }
    public ICommand RestartCheckCommand { get; }
    public ICommand ShowModesCommand { get; }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    private async Task StartCodexAsync()
    {
        // Any exception is caught, so a launch failure changes only the message and never escapes
        // the command.
        try { await _launcher.StartAsync(); StatusMessage = "已经打开星帆AI。可以选择快捷按钮，也可以直接告诉我你的需求。"; }
        catch { StatusMessage = "暂时无法打开。请关闭助手，从桌面双击重新打开，再检查一次。"; }
    }
}
