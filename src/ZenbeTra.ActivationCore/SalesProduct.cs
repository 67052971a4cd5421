/*
 * Fixed product id, name and CNY currency, plus a price that is recomputed on every read.
 */
namespace ZenbeTra.ActivationCore;

public static class SalesProduct
{
    public const string Id = "codex-assistant";
    public const string Name = "Codex安装助手";
    /// <summary>
    /// Price is 1 fen when CYDEVIK_ALIPAY_TEST_MODE is "true" in any letter case; otherwise it is
    /// 990 fen, which is 9.90 CNY.
    /// </summary>
    public static int PriceFen => string.Equals(Environment.GetEnvironmentVariable("CYDEVIK_ALIPAY_TEST_MODE"), "true", StringComparison.OrdinalIgnoreCase) ? 1 : 990;
    public const string Currency = "CNY";
}
