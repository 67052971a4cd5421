/*
 * Acts as the root navigator. CurrentPage holds the active page view-model, and each Show method
 * replaces it, passing the next Show method as that page's callback. The flow starts at
 * activation. After authorization it either resumes an existing DeepSeek setup through the system
 * check or opens the mode page, then install, key entry, configuration and completion. Async steps
 * compare CurrentPage with the page they started on, so a late result never replaces a page the
 * user has moved to.
 */
using System.Windows.Input;
using ZenbeTra.Models;
using ZenbeTra.Services;

namespace ZenbeTra.ViewModels;

public sealed class AppViewModel : ObservableObject
{
    private readonly ISystemCheck _systemCheck;
    private readonly ICodexInstaller _installer;
    private readonly IDiagnosticService _diagnosticService;
    private readonly IDeepSeekConfigurationService _deepSeek;
    private readonly IActivationService _activation;
    private readonly IPurchaseService _purchase;
    private object? _currentPage;
    private bool _isAuthorized;
    private bool _checkingExisting;

    public AppViewModel(ISystemCheck systemCheck, ICodexInstaller installer, IDiagnosticService diagnosticService, IDeepSeekConfigurationService deepSeek, IActivationService activation, IPurchaseService purchase)
    {
        _systemCheck = systemCheck;
        _installer = installer;
        _diagnosticService = diagnosticService;
        _deepSeek = deepSeek;
        _activation = activation;
        _purchase = purchase;
        OpenAdvancedSettingsCommand = new RelayCommand(OpenAdvancedSettings);
        ShowActivation();
    }

    public object? CurrentPage { get => _currentPage; private set => SetProperty(ref _currentPage, value); }
    public ICommand OpenAdvancedSettingsCommand { get; }
    public bool IsAuthorized { get => _isAuthorized; private set => SetProperty(ref _isAuthorized, value); }

    private void ShowActivation()
    {
        IsAuthorized = false;
        ActivationPageViewModel page = new(_activation, _purchase, ShowAuthorizedWelcome);
        CurrentPage = page;
        // Loading is fire-and-forget so the constructor returns at once; exceptions from it are
        // not observed here.
        _ = page.LoadAsync();
    }

    private void ShowAuthorizedWelcome()
    {
        IsAuthorized = true;
        _ = ResumeInstalledAsync();
    }

    private async Task ResumeInstalledAsync()
    {
        CodexModeStatus mode = await new CodexConfigManager().DetectModeAsync();
        // Resuming is tried only when Codex is already in DeepSeek mode and a key is saved; any
        // other state starts at the mode page.
        if (mode.Mode != CodexMode.DeepSeek || !_deepSeek.HasSavedKey) { ShowWelcome(); return; }
        SystemCheckPageViewModel page = new(_systemCheck, ShowInstall);
        CurrentPage = page;
        await page.LoadAsync();
        // If the user left the check page while it was loading, its result no longer applies, so
        // nothing else happens.
        if (!ReferenceEquals(CurrentPage, page)) return;
        SystemCheckSnapshot? snapshot = page.Snapshot;
        if (snapshot is not null && snapshot.IsSupportedWindows && snapshot.RequiredComponentsReady && snapshot.Codex is { IsUsable: true }) await ContinueExistingAsync();
    }

    private void ShowWelcome()
    {
        ModePageViewModel page = new(new CodexConfigManager(), ShowSystemCheck);
        CurrentPage = page;
        _ = page.LoadAsync();
    }

    private void ShowSystemCheck()
    {
        SystemCheckPageViewModel page = new(_systemCheck, ShowInstall);
        CurrentPage = page;
        _ = page.LoadAsync();
    }

    private void ShowInstall(SystemCheckSnapshot snapshot)
    {
        // Failing requirements leave the system check page showing, with no navigation.
        if (!snapshot.RequiredComponentsReady || !snapshot.IsSupportedWindows) return;
        // An already usable Codex skips installation and goes straight to the readiness check.
        if (snapshot.Codex.IsUsable) { _ = ContinueExistingAsync(); return; }
        InstallPageViewModel page = new(_installer, ShowAiSelection);
        CurrentPage = page;
        _ = page.StartAsync();
    }

    private async Task ContinueExistingAsync()
    {
        // This flag blocks re-entry while the readiness check is awaited, and finally clears it
        // even when the check throws.
        if (_checkingExisting) return;
        _checkingExisting = true;
        object? previous = CurrentPage;
        try
        {
            bool ready = await _deepSeek.IsExistingConfigurationReadyAsync();
            // This page comparison drops the result if navigation happened during the await.
            if (!ReferenceEquals(previous, CurrentPage)) return;
            if (ready) { ShowCompletion(); return; }
            ShowApiKey();
        }
        finally { _checkingExisting = false; }
    }

    private void ShowAiSelection()
    {
        ShowApiKey();
    }

    private void ShowApiKey()
    {
        CurrentPage = new ApiKeyPageViewModel(_deepSeek, ShowConfiguration);
    }

    private void ShowConfiguration(string key)
    {
        ConfigurationPageViewModel page = new(_deepSeek, key, ShowCompletion, ShowApiKey);
        CurrentPage = page;
        _ = page.StartAsync();
    }

    private void ShowCompletion()
    {
        CurrentPage = new CompletionPageViewModel(ShowSystemCheck, systemCheck: _systemCheck, showModes: ShowWelcome);
    }

    private void OpenAdvancedSettings()
    {
        if (!IsAuthorized) return;
        object? previousPage = CurrentPage;
        // The back action captures the page shown before settings opened, so Back returns to
        // exactly that page.
        AdvancedSettingsViewModel settings = new(_systemCheck, _diagnosticService, _deepSeek, () => CurrentPage = previousPage);
        CurrentPage = settings;
        _ = settings.LoadAsync();
    }
}
