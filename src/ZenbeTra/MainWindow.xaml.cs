/*
 * Wires the services together by hand and gives them to the view model set as DataContext. The
 * configuration service is kept so that closing during a running operation cancels it, hides the
 * window and defers the real close until the operation stops or seven seconds pass.
 */
using ZenbeTra.Services;
using ZenbeTra.ViewModels;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace ZenbeTra;

/// <summary>麻球 Codex 助手主窗口。</summary>
public partial class MainWindow : Window
{
    private readonly IDeepSeekConfigurationService _deepSeek;
    /// <summary>
    /// Set on the first deferred close, so later close requests only cancel again instead of
    /// starting a second wait.
    /// </summary>
    private bool _closeCleanupStarted;
    /// <summary>
    /// Lets the final Close call pass through OnClosing once the wait is over.
    /// </summary>
    private bool _closingAfterCleanup;

    public MainWindow()
    {
        InitializeComponent();
        var logger = new FileAppLogger();
        var processRunner = new ProcessRunner(logger);
        var systemCheck = new SystemCheckService(processRunner, logger);
        var secureStorage = new DpapiSecureStorage();
        _deepSeek = new DeepSeekConfigurationService(secureStorage, systemCheck, processRunner, logger, null);
        var installer = new CodexInstallerService(systemCheck, processRunner, logger);
        var diagnostics = new DiagnosticService(systemCheck, logger, _deepSeek);
        var fingerprintProvider = new WindowsDeviceFingerprintProvider();
        var activationTransport = new HttpsActivationApiClient(ActivationServerEndpoint.BaseAddress);
        var activation = new SalesActivationService(secureStorage, fingerprintProvider, activationTransport, logger);
        var purchase = new HttpsPurchaseService();
        DataContext = new AppViewModel(systemCheck, installer, diagnostics, _deepSeek, activation, purchase);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_deepSeek.IsOperationRunning && !_closingAfterCleanup)
        {
            e.Cancel = true;
            _deepSeek.CancelCurrentOperation();
            if (!_closeCleanupStarted)
            {
                _closeCleanupStarted = true;
                Hide();
                _ = CloseAfterCleanupAsync();
            }
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels again on every close path, including closes that never went through the deferred
        // wait.
        _deepSeek.CancelCurrentOperation();
        base.OnClosed(e);
    }

    private async Task CloseAfterCleanupAsync()
    {
        var wait = Stopwatch.StartNew();
        // Polls every 50 ms; after seven seconds the window closes even if the operation is still
        // running.
        while (_deepSeek.IsOperationRunning && wait.Elapsed < TimeSpan.FromSeconds(7))
            await Task.Delay(50);
        _closingAfterCleanup = true;
        Close();
    }
}
