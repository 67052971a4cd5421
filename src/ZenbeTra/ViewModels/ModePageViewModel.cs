/*
 * Backs the mode page: it shows the current Codex mode and whether a pre-install backup can be
 * restored, and runs the switch-to-OpenAI and restore actions through CodexConfigManager.
 * Switching to DeepSeek is handed to the injected callback. Each async action sets IsWorking
 * around its work, which disables all three commands. It then reloads through LoadAsync before
 * writing its final status, so the outcome message replaces the detail that LoadAsync just set.
 */
using System;
using System.Threading.Tasks;
using ZenbeTra.Models;
using ZenbeTra.Services;

namespace ZenbeTra.ViewModels;

public sealed class ModePageViewModel : ObservableObject
{
    private readonly CodexConfigManager _manager;
    private readonly Action _useDeepSeek;
    private bool _isWorking;
    private bool _canRestoreInstallationState;
    private string _currentMode = "正在识别…";
    private string _statusMessage = string.Empty;

    public ModePageViewModel(CodexConfigManager manager, Action useDeepSeek)
    {
        _manager = manager;
        _useDeepSeek = useDeepSeek;
        // Every command's predicate reads IsWorking, so the IsWorking setter must raise
        // CanExecuteChanged on all three commands for buttons to refresh.
        UseOpenAiCommand = new AsyncRelayCommand(UseOpenAiAsync, () => !IsWorking);
        UseDeepSeekCommand = new RelayCommand(_useDeepSeek, () => !IsWorking);
        // Restore needs both an idle page and a restorable backup; the CanRestoreInstallationState
        // setter raises this command's change event itself.
        RestoreInstallationStateCommand = new AsyncRelayCommand(RestoreInstallationStateAsync, () => !IsWorking && CanRestoreInstallationState);
    }

    public System.Windows.Input.ICommand UseOpenAiCommand { get; }
    public System.Windows.Input.ICommand UseDeepSeekCommand { get; }
    public System.Windows.Input.ICommand RestoreInstallationStateCommand { get; }
    public string CurrentMode { get => _currentMode; private set => SetProperty(ref _currentMode, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public bool CanRestoreInstallationState { get => _canRestoreInstallationState; private set { if (SetProperty(ref _canRestoreInstallationState, value)) ((AsyncRelayCommand)RestoreInstallationStateCommand).RaiseCanExecuteChanged(); } }
    /// <summary>
    /// The casts rely on the concrete command types created in the constructor; when SetProperty
    /// returns false for an unchanged value, the notifications are skipped.
    /// </summary>
    public bool IsWorking { get => _isWorking; private set { if (!SetProperty(ref _isWorking, value)) return; ((AsyncRelayCommand)UseOpenAiCommand).RaiseCanExecuteChanged(); ((RelayCommand)UseDeepSeekCommand).RaiseCanExecuteChanged(); ((AsyncRelayCommand)RestoreInstallationStateCommand).RaiseCanExecuteChanged(); } }

    public async Task LoadAsync()
    {
        var status = await _manager.DetectModeAsync();
        var backup = await _manager.GetOriginalBackupStatusAsync();
        CurrentMode = status.DisplayName;
        CanRestoreInstallationState = backup.CanRestore;
        // With a restorable backup only the mode detail is shown; otherwise the backup message is
        // appended after the detail.
        StatusMessage = backup.CanRestore ? status.Detail : $"{status.Detail} {backup.Message}";
    }

    private async Task UseOpenAiAsync()
    {
        IsWorking = true;
        StatusMessage = "正在切换到 OpenAI Codex…";
        try
        {
            var result = await _manager.SwitchToOpenAiAsync();
            // The reload comes before the final message because LoadAsync overwrites
            // StatusMessage. If the switch or the reload throws, finally still clears IsWorking,
            // but the status keeps the in-progress text.
            await LoadAsync();
            StatusMessage = result.Success ? "已切换到 OpenAI Codex。重新启动Codex后生效。" : result.Message;
        }
        finally { IsWorking = false; }
    }

    private async Task RestoreInstallationStateAsync()
    {
        IsWorking = true;
        StatusMessage = "正在恢复安装前状态…";
        try
        {
            // Same order as UseOpenAiAsync: act, reload, then show the outcome, so
            // CanRestoreInstallationState reflects the backup status after the restore.
            var result = await _manager.RestoreInstallationStateAsync();
            await LoadAsync();
            StatusMessage = result.Success ? "已恢复安装星河AI之前的 Codex 状态。重新启动Codex后生效。" : result.Message;
        }
        finally { IsWorking = false; }
    }
}
