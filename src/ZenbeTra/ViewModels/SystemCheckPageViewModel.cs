/*
 * Drives the system-check page. It runs ISystemCheck, copies the user-facing results into an
 * observable list and picks the install button caption from the Codex state. It hands the snapshot
 * to the install step only when Windows is supported and the required components are ready. The
 * snapshot is cleared at the start of each check and the install command is refreshed before and
 * after, so the button stays disabled during a check and after a failed one.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZenbeTra.ViewModels;

public sealed class SystemCheckPageViewModel : ObservableObject
{
    private readonly Services.ISystemCheck _systemCheck;
    private readonly Action<Models.SystemCheckSnapshot> _goToInstall;
    private Models.SystemCheckSnapshot? _snapshot;
    private bool _isChecking;
    private string _installButtonText = "一键安装";
    private string _statusMessage = string.Empty;

    public SystemCheckPageViewModel(Services.ISystemCheck systemCheck, Action<Models.SystemCheckSnapshot> goToInstall)
    {
        _systemCheck = systemCheck;
        _goToInstall = goToInstall;
        // Redetect has no predicate of its own; AsyncRelayCommand's running flag plus the guard in
        // LoadAsync prevent overlapping checks.
        RedetectCommand = new AsyncRelayCommand(LoadAsync);
        // CanContinue is checked again inside the action, so Execute while disabled does nothing;
        // the null-forgiving access relies on CanContinue implying a snapshot.
        InstallCommand = new RelayCommand(() => { if (CanContinue) _goToInstall(_snapshot!); }, () => CanContinue);
    }

    public Models.SystemCheckSnapshot? Snapshot => _snapshot;
    public ObservableCollection<Models.CheckResult> Results { get; } = [];
    public System.Windows.Input.ICommand RedetectCommand { get; }
    public System.Windows.Input.ICommand InstallCommand { get; }
    public string InstallButtonText { get => _installButtonText; private set => SetProperty(ref _installButtonText, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    /// <summary>
    /// The property pattern is false for a null snapshot, so having no check or a failed check
    /// blocks installation.
    /// </summary>
    private bool CanContinue => !_isChecking && _snapshot is { IsSupportedWindows: true, RequiredComponentsReady: true };

    public async Task LoadAsync()
    {
        if (_isChecking) return;
        _isChecking = true;
        // Clearing first means a failed run leaves no stale snapshot, while the old Results list
        // stays until a new run succeeds.
        _snapshot = null;
        StatusMessage = "正在检查，请稍等…";
        ((RelayCommand)InstallCommand).RaiseCanExecuteChanged();
        try
        {
            _snapshot = await _systemCheck.RunAsync();
            Results.Clear();
            foreach (var item in _snapshot.UserFacingResults) Results.Add(item);
            // Three captions, checked in order: usable Codex, installed but not usable, then not
            // installed.
            InstallButtonText = _snapshot.Codex.IsUsable ? "继续使用" : _snapshot.Codex.IsInstalled ? "自动修复" : "一键安装";
            StatusMessage = string.Empty;
        }
        catch
        {
            StatusMessage = "这次检查没有完成，请点击重新检测。";
        }
        finally
        {
            _isChecking = false;
            ((RelayCommand)InstallCommand).RaiseCanExecuteChanged();
        }
    }
}
