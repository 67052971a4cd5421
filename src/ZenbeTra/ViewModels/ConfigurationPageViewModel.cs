/*
 * Runs DeepSeek configuration for one key and shows it as four ordered steps. RunAsync resets
 * state, maps each progress report onto a step and awaits the service. It then normalizes the step
 * states from the final result and sets IsCompleted or IsFailed. IsRunning, IsFailed and
 * IsCompleted drive command availability through RefreshCommands. A failed run can be retried
 * exactly once, and success calls the next-page callback immediately.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using ZenbeTra.Models;
using ZenbeTra.Services;

namespace ZenbeTra.ViewModels;

public sealed class ConfigurationPageViewModel : ObservableObject
{
    private readonly Action _next;
    private readonly Action _backToKey;
    private readonly IDeepSeekConfigurationService _deepSeek;
    private readonly string _key;
    private readonly Action<string> _showResult;
    private bool _isCompleted;
    private bool _isFailed;
    private bool _isRunning;
    private bool _autoRepairUsed;
    private DeepSeekConfigurationResult? _lastResult;
    private readonly Stopwatch _runTimer = new();
    private string _statusMessage = "";

    public ConfigurationPageViewModel(IDeepSeekConfigurationService deepSeek, string key, Action next, Action backToKey, Action<string>? showResult = null)
    {
        _deepSeek = deepSeek;
        _key = key;
        _next = next;
        _backToKey = backToKey;
        // Without an injected display, results appear in a message box.
        _showResult = showResult ?? (message => MessageBox.Show(message, "配置结果", MessageBoxButton.OK, MessageBoxImage.Information));
        Steps = new ObservableCollection<ProcessStep>(new[]
        {
            new ProcessStep("正在检查AI密钥"),
            new ProcessStep("正在连接DeepSeek"),
            new ProcessStep("正在配置Codex"),
            new ProcessStep("正在测试AI程序员")
        });
        // Each can-execute predicate reads a state flag, so the setters must raise
        // CanExecuteChanged whenever those flags change.
        NextCommand = new RelayCommand(_next, () => IsCompleted);
        RetryCommand = new AsyncRelayCommand(RetryAsync, () => CanRetry);
        CancelCommand = new RelayCommand(Cancel, () => IsRunning);
        ViewResultCommand = new RelayCommand(ViewResult);
        BackToKeyCommand = new RelayCommand(_backToKey, () => !IsRunning);
    }

    public ObservableCollection<ProcessStep> Steps { get; }
    public ICommand NextCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ViewResultCommand { get; }
    public ICommand BackToKeyCommand { get; }
    public bool IsCompleted { get => _isCompleted; private set { if (SetProperty(ref _isCompleted, value)) ((RelayCommand)NextCommand).RaiseCanExecuteChanged(); } }
    public bool IsFailed { get => _isFailed; private set { if (SetProperty(ref _isFailed, value)) RefreshCommands(); } }
    /// <summary>
    /// Changing IsRunning also notifies the derived IsNotRunning and CanRetry, which have no
    /// backing fields of their own.
    /// </summary>
    public bool IsRunning { get => _isRunning; private set { if (SetProperty(ref _isRunning, value)) { OnPropertyChanged(nameof(IsNotRunning)); OnPropertyChanged(nameof(CanRetry)); RefreshCommands(); } } }
    public bool IsNotRunning => !IsRunning;
    /// <summary>
    /// _autoRepairUsed is set on the first retry and never cleared, so after one failed retry
    /// CanRetry stays false.
    /// </summary>
    public bool CanRetry => IsFailed && !_autoRepairUsed && !IsRunning;
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public Task StartAsync()
    {
        return RunAsync();
    }

    public async Task RetryAsync()
    {
        if (!CanRetry) return;
        // The flag is set before running so the retry button disables at once, even while RunAsync
        // is awaited.
        _autoRepairUsed = true;
        OnPropertyChanged(nameof(CanRetry));
        RefreshCommands();
        await RunAsync();
    }

    private async Task RunAsync()
    {
        // This guard keeps a second start from overlapping the run in progress.
        if (IsRunning) return;
        IsRunning = true;
        IsFailed = false;
        IsCompleted = false;
        _lastResult = null;
        StatusMessage = "正在处理，请稍等…";
        // Steps are reset so a retry does not show states left from the previous run.
        foreach (ProcessStep step in Steps) step.State = StepState.Pending;
        _runTimer.Restart();
        // Progress<T> posts callbacks to the context captured when it is created, so step updates
        // reach the UI thread when the run starts there; unknown steps map to index 0.
        Progress<DeepSeekProgress> progress = new(item =>
        {
            int index = item.Step switch
            {
                DeepSeekStep.CheckingKey => 0,
                DeepSeekStep.Connecting => 1,
                DeepSeekStep.ConfiguringCodex => 2,
                DeepSeekStep.TestingCodex => 3,
                _ => 0
            };
            Steps[index].State = item.State;
            StatusMessage = item.Message;
        });
        try
        {
            DeepSeekConfigurationResult result = await _deepSeek.ConfigureAsync(_key, progress);
            _lastResult = result;
            NormalizeFinalStepStates(result);
            // On success _next is invoked directly, so navigation does not wait for NextCommand.
            if (result.Success) { IsCompleted = true; StatusMessage = "配置和测试全部成功。"; _next(); }
            else { IsFailed = true; StatusMessage = result.Message; }
        }
        catch (Exception ex)
        {
            // An unexpected exception becomes a Configuration failure result, so the page shows
            // the same failed view as a reported failure.
            _lastResult = DeepSeekConfigurationResult.Fail(
                DeepSeekFailureKind.Configuration,
                "配置过程意外中断。",
                "程序遇到了未处理的错误。",
                "请查看原因后自动修复一次。",
                $"Exception={ex.GetType().Name}");
            NormalizeFinalStepStates(_lastResult);
            IsFailed = true;
            StatusMessage = _lastResult.Message;
        }
        finally { _runTimer.Stop(); IsRunning = false; }
    }

    private void Cancel()
    {
        if (!IsRunning) return;
        StatusMessage = "正在取消并关闭本次测试…";
        _deepSeek.CancelCurrentOperation();
    }

    private void ViewResult()
    {
        // The elapsed time is rounded to whole seconds, e.g. 12.6 s is shown as 13.
        if (IsRunning) { _showResult($"测试仍在进行中，已运行 {_runTimer.Elapsed.TotalSeconds:0} 秒。\n\n可以继续等待，也可以点击“取消测试”。"); return; }
        if (_lastResult is null) { _showResult("测试尚未开始，请稍等片刻。"); return; }
        if (_lastResult.Success)
        {
            _showResult("Codex已经成功创建测试文件并通过验证。\n\n配置成功，现在可以开始使用Codex。");
            return;
        }
        _showResult("这次还没有配置成功。请检查网络和AI密钥后重试；仍然失败时，把诊断报告发给星帆AI。");
    }

    private void NormalizeFinalStepStates(DeepSeekConfigurationResult result)
    {
        if (result.Success)
        {
            foreach (ProcessStep step in Steps) step.State = StepState.Done;
            return;
        }

        // Failures without a known step fall back to whichever step is Running; FindIndex returns
        // -1 when none is, and Math.Max turns that into 0.
        int failedIndex = result.FailedStep switch
        {
            DeepSeekStep.CheckingKey => 0,
            DeepSeekStep.Connecting => 1,
            DeepSeekStep.ConfiguringCodex => 2,
            DeepSeekStep.TestingCodex => 3,
            _ => Math.Max(0, Steps.ToList().FindIndex(step => step.State == StepState.Running))
        };
        // Timeout and cancellation get distinct states; every other kind is shown as Failed.
        StepState failedState = result.FailureKind switch
        {
            DeepSeekFailureKind.Timeout => StepState.TimedOut,
            DeepSeekFailureKind.Cancelled => StepState.Cancelled,
            _ => StepState.Failed
        };

        // Only the failed step is marked, and any other step left Running goes back to Pending, so
        // at most one step ends in a failure state.
        for (int i = 0; i < Steps.Count; i++)
        {
            if (i == failedIndex) Steps[i].State = failedState;
            else if (Steps[i].State == StepState.Running) Steps[i].State = StepState.Pending;
        }
    }

    private void RefreshCommands()
    {
        ((RelayCommand)NextCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)RetryCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CancelCommand).RaiseCanExecuteChanged();
        ((RelayCommand)BackToKeyCommand).RaiseCanExecuteChanged();
    }
}
