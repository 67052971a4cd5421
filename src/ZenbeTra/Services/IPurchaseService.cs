/*
 * Creates a purchase order, then looks up its status with the order number and the token that came
 * back when the order was created.
 */
using System.Threading;
using System.Threading.Tasks;
using ZenbeTra.ActivationCore;

namespace ZenbeTra.Services;

public interface IPurchaseService
{
    Task<CreatePurchaseOrderResponse> CreateOrderAsync(CancellationToken cancellationToken = default);
    Task<PurchaseOrderStatusResponse> GetOrderStatusAsync(string orderNumber, string orderToken, CancellationToken cancellationToken = default);
}
