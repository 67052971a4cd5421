/*
 * Backs the advanced-settings page. LoadAsync fills Details from the cached or freshly run system
 * check, then adds rows for the saved key, the Codex mode and the pre-install backup. Restore is
 * enabled only when the backup reports it can restore. Report generation and restore set
 * StatusMessage before and after their awaited service call. A successful restore reruns LoadAsync
 * so the rows and the restore flag match the new state.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZenbeTra.Models;
using ZenbeTra.Services;

namespace ZenbeTra.ViewModels;

public sealed class AdvancedSettingsViewModel : ObservableObject
{
    private readonly ISystemCheck _systemCheck;
    private readonly IDiagnosticService _diagnosticService;
    private readonly IDeepSeekConfigurationService _deepSeek;
    private bool _canRestoreConfiguration;
    private string _statusMessage = "";

    public AdvancedSettingsViewModel(ISystemCheck systemCheck, IDiagnosticService diagnosticService, IDeepSeekConfigurationService deepSeek, Action back)
    {
        _systemCheck = systemCheck;
        _diagnosticService = diagnosticService;
        _deepSeek = deepSeek;
        Details = new ObservableCollection<SettingDetail>();
        GenerateReportCommand = new AsyncRelayCommand(GenerateReportAsync);
        OpenLogsCommand = new RelayCommand(_diagnosticService.OpenLogsDirectory);
        // The restore command's can-execute reads CanRestoreConfiguration, which starts false, so
        // restore stays disabled until LoadAsync has checked the backup.
        RestoreConfigurationCommand = new AsyncRelayCommand(RestoreConfigurationAsync, () => CanRestoreConfiguration);
        BackCommand = new RelayCommand(back);
    }

    public ObservableCollection<SettingDetail> Details { get; }
    public ICommand GenerateReportCommand { get; }
    public ICommand OpenLogsCommand { get; }
    public ICommand RestoreConfigurationCommand { get; }
    public ICommand BackCommand { get; }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool CanRestoreConfiguration
    {
        get => _canRestoreConfiguration;
        private set
        {
            // CanExecuteChanged is raised only when SetProperty reports a real change, so bound
            // buttons re-query the restore command; the cast relies on the command built in the
            // constructor being an AsyncRelayCommand.
            if (SetProperty(ref _canRestoreConfiguration, value)) ((AsyncRelayCommand)RestoreConfigurationCommand).RaiseCanExecuteChanged();
        }
    }

    public async Task LoadAsync()
    {
        // A cached snapshot is reused when present, so only the first load pays for RunAsync.
        SystemCheckSnapshot snapshot = _systemCheck.LastSnapshot ?? await _systemCheck.RunAsync();
        // Clearing first keeps a reload after a successful restore from duplicating every row.
        Details.Clear();
        foreach (SettingDetail item in snapshot.TechnicalDetails) Details.Add(item);
        Details.Add(new SettingDetail("DeepSeek配置", _deepSeek.HasSavedKey ? "已配置" : "未配置"));
        CodexConfigManager manager = new CodexConfigManager();
        CodexModeStatus mode = await manager.DetectModeAsync();
        OriginalBackupStatus backup = await manager.GetOriginalBackupStatusAsync();
        Details.Add(new SettingDetail("当前模式", mode.DisplayName));
        Details.Add(new SettingDetail("安装前备份", backup.CanRestore ? "已验证" : "来源无法验证，已禁用完整恢复"));
        Details.Add(new SettingDetail("软件版本", "2.3"));
        // The flag setter also refreshes the restore command's enabled state.
        CanRestoreConfiguration = backup.CanRestore;
        // On success StatusMessage is left alone, so the restore success text set just before the
        // reload stays visible.
        if (!backup.CanRestore) StatusMessage = backup.Message;
    }

    private async Task GenerateReportAsync()
    {
        StatusMessage = "正在生成诊断报告…";
        string path = await _diagnosticService.GenerateReportAsync();
        StatusMessage = $"已生成诊断报告：{path}";
    }

    private async Task RestoreConfigurationAsync()
    {
        StatusMessage = "正在恢复原配置…";
        DeepSeekConfigurationResult result = await _deepSeek.RestoreOriginalConfigurationAsync();
        StatusMessage = result.Success ? "已恢复安装前状态。重新启动Codex后生效。" : result.Message;
        if (result.Success) await LoadAsync();
    }
}
