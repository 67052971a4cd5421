/*
 * Backs the activation page. LoadAsync checks the stored authorization first, the activate command
 * sends the typed code, and the buy command creates an order, tries to open its payment page and
 * shows the order number and recovery credential. The check-payment command stays disabled until
 * an order exists. When the status reply carries an activation code, that code is put in
 * ActivationCode and activated like a typed one. Results are reported through StatusMessage, the
 * authorized callback runs only when a result has IsAuthorized, and any exception from a service
 * becomes a fixed retry message.
 */
using System.Diagnostics;
using System.Windows.Input;
using ZenbeTra.ActivationCore;
using ZenbeTra.Services;

namespace ZenbeTra.ViewModels;

public sealed class ActivationPageViewModel : ObservableObject
{
    private readonly IActivationService _activation;
    private readonly IPurchaseService _purchase;
    private readonly Action _authorized;
    /// <summary>
    /// Holds the most recently created order. A second purchase replaces it, and status checks then
    /// use the new order's number and token.
    /// </summary>
    private CreatePurchaseOrderResponse? _order;
    private string _activationCode = "";
    private string _statusMessage = "";

    public ActivationPageViewModel(IActivationService activation, IPurchaseService purchase, Action authorized)
    {
        _activation = activation;
        _purchase = purchase;
        _authorized = authorized;
        ActivateCommand = new AsyncRelayCommand(ActivateAsync);
        BuyCommand = new AsyncRelayCommand(BuyAsync);
        // CanExecute reads _order, so the command has to be told to re-query once an order is set,
        // as BuyAsync does.
        CheckPaymentCommand = new AsyncRelayCommand(CheckPaymentAsync, () => _order is not null);
    }

    public ICommand ActivateCommand { get; }
    public ICommand BuyCommand { get; }
    public ICommand CheckPaymentCommand { get; }
    public string ActivationCode { get => _activationCode; set => SetProperty(ref _activationCode, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public async Task LoadAsync()
    {
        StatusMessage = "正在检查本机授权…";
        try
        {
            var result = await _activation.VerifyLocalAuthorizationAsync();
            if (result.IsAuthorized)
            {
                _authorized();
                return;
            }
            // An empty message from the service falls back to the default prompt.
            StatusMessage = string.IsNullOrWhiteSpace(result.Message) ? "尚未激活。请输入激活码，或点击购买。" : result.Message;
        }
        catch
        {
            StatusMessage = "暂时无法检查本机授权，请稍后重试。";
        }
    }

    private async Task ActivateAsync()
    {
        StatusMessage = "正在激活，请稍等…";
        try
        {
            var result = await _activation.ActivateAsync(ActivationCode);
            // The service's message is shown whether or not activation succeeded.
            StatusMessage = result.Message;
            if (result.IsAuthorized) _authorized();
        }
        catch
        {
            StatusMessage = "激活没有完成，请检查网络后重试。";
        }
    }

    private async Task BuyAsync()
    {
        StatusMessage = "正在创建订单…";
        try
        {
            // If order creation throws, _order keeps its earlier value and the command state is
            // not raised.
            _order = await _purchase.CreateOrderAsync();
            ((AsyncRelayCommand)CheckPaymentCommand).RaiseCanExecuteChanged();
        }
        catch
        {
            StatusMessage = "暂时无法创建订单，请检查网络后重试。";
            return;
        }

        // _order is not null here, because the failure path has already returned.
        var message = $"订单号：{_order.OrderNumber}\n恢复凭证：{_order.RecoveryCredential}\n请保存好订单号和恢复凭证。付款完成后点击“我已付款”。";
        try
        {
            // With shell execute, the system opens the URL in the default handler. If that fails,
            // the URL is added to the message instead of being treated as an error.
            Process.Start(new ProcessStartInfo(_order.PaymentPageUrl) { UseShellExecute = true });
        }
        catch
        {
            message += $"\n付款页面没有自动打开，请在浏览器中打开：{_order.PaymentPageUrl}";
        }
        StatusMessage = message;
    }

    private async Task CheckPaymentAsync()
    {
        if (_order is null) return;
        StatusMessage = "正在查询付款结果…";
        try
        {
            var status = await _purchase.GetOrderStatusAsync(_order.OrderNumber, _order.OrderToken);
            // Without an activation code, the server's message is shown and the order is kept for
            // another check.
            if (string.IsNullOrWhiteSpace(status.ActivationCode))
            {
                StatusMessage = status.Message;
                return;
            }
            ActivationCode = status.ActivationCode;
        }
        catch
        {
            StatusMessage = "暂时无法查询订单，请稍后重试。";
            return;
        }
        // ActivateAsync runs outside the try, so its own errors get the activation message rather
        // than the query one. It reads ActivationCode, which now holds the code from the server.
        await ActivateAsync();
    }
}
