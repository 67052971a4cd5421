/*
 * View models for the welcome page, which only starts the check, and the install page. The install
 * page shows five fixed steps. Progress reports index Steps by casting the installer's step value
 * to int, so the titles must stay in that enum's order. StartAsync resets the page and runs
 * ICodexInstaller with a Progress<T> that updates step states and the download bar. It ends either
 * completed, which enables Next, or failed, in which case Retry runs it again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZenbeTra.Models;
using ZenbeTra.Services;

namespace ZenbeTra.ViewModels;

public sealed class WelcomePageViewModel
{
    public WelcomePageViewModel(Action startCheck) => StartCheckCommand = new RelayCommand(startCheck);
    public System.Windows.Input.ICommand StartCheckCommand { get; }
}

public sealed class InstallPageViewModel : ObservableObject
{
    private readonly ICodexInstaller _installer;
    private readonly Action _next;
    private double _progress;
    private bool _isCompleted;
    private bool _isFailed;
    private bool _isIndeterminate = true;
    private string _errorMessage = string.Empty;

    public InstallPageViewModel(ICodexInstaller installer, Action next)
    {
        _installer = installer;
        _next = next;
        Steps = new ObservableCollection<ProcessStep>(new[] { "正在检查电脑", "正在准备Codex", "正在下载Codex", "正在安装", "正在验证" }.Select(title => new ProcessStep(title)));
        NextCommand = new RelayCommand(_next, () => IsCompleted);
        // Retry calls the same StartAsync, which resets every field first, so each rerun starts
        // from a clean page.
        RetryCommand = new AsyncRelayCommand(StartAsync);
    }

    public ObservableCollection<ProcessStep> Steps { get; }
    public System.Windows.Input.ICommand NextCommand { get; }
    public System.Windows.Input.ICommand RetryCommand { get; }
    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }
    public bool IsIndeterminate { get => _isIndeterminate; private set => SetProperty(ref _isIndeterminate, value); }
    public bool IsFailed { get => _isFailed; private set => SetProperty(ref _isFailed, value); }
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
    public bool IsCompleted { get => _isCompleted; private set { if (SetProperty(ref _isCompleted, value)) ((RelayCommand)NextCommand).RaiseCanExecuteChanged(); } }

    public async Task StartAsync()
    {
        IsCompleted = false;
        IsFailed = false;
        ErrorMessage = string.Empty;
        Progress = 0;
        IsIndeterminate = true;
        // Steps go back to Pending so a retry does not show marks left from the failed run.
        foreach (var step in Steps) step.State = StepState.Pending;

        // Progress<T> posts callbacks to the synchronization context captured here, so when
        // started on the UI thread the updates can touch Steps and bound properties.
        var progress = new Progress<Models.InstallerProgress>(update =>
        {
            var index = (int)update.Step;
            // A report marks only its own step: Step 2 with IsComplete false sets the third title
            // Active and leaves the other steps unchanged.
            Steps[index].State = update.IsComplete ? StepState.Completed : StepState.Active;
            // A download percentage switches the bar to determinate and shows that value; a
            // completion report without one returns the bar to indeterminate for the next phase.
            if (update.DownloadPercent is { } percent)
            {
                IsIndeterminate = false;
                Progress = percent;
            }
            else if (update.IsComplete)
            {
                IsIndeterminate = true;
            }
        });

        try
        {
            await _installer.InstallAsync(progress);
            // Success forces a full bar regardless of the last reported percentage.
            Progress = 100;
            IsIndeterminate = false;
            IsCompleted = true;
        }
        catch (Exception)
        {
            IsIndeterminate = false;
            IsFailed = true;
            ErrorMessage = "安装没有完成。请检查网络后重试；仍然失败时，把诊断报告发给星河AI。";
        }
    }
}
