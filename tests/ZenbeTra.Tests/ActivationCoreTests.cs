/*
 * Checks the ActivationCode and DeviceFingerprint helpers. A generated code is already normalized
 * and hashes to a valid digest. Typed codes are trimmed and upper-cased, or refused for a changed
 * first group or a short group. A device ID hashes the same with surrounding whitespace.
 */
using ZenbeTra.ActivationCore;

namespace ZenbeTra.Tests;

public class ActivationCoreTests
{
    [Fact]
    public void CreatedCodeNormalizesToItselfAndHashesToDigest()
    {
        var code = ActivationCode.Create();
        Assert.True(ActivationCode.TryNormalize(code, out var normalized));
        Assert.Equal(code, normalized);
        Assert.True(ActivationCode.IsDigest(ActivationCode.Hash(normalized)));
    }

    [Theory]
    [InlineData("  zaltatro-abcd-efgh-jk23-mn45 ", true)]
    [InlineData("ZALTATRX-ABCD-EFGH-JK23-MN45", false)]
    [InlineData("ZALTATRO-ABC-EFGH-JK23-MN45", false)]
    public void TypedCodesAreNormalizedOrRefused(string typed, bool accepted)
    {
        Assert.Equal(accepted, ActivationCode.TryNormalize(typed, out var normalized));
        if (accepted) Assert.Equal("ZALTATRO-ABCD-EFGH-JK23-MN45", normalized);
    }

    [Fact]
    public void DeviceIdHashesTheSameWithSurroundingSpaces()
    {
        var hash = DeviceFingerprint.Hash("4c4c4544-0042-3510");
        Assert.Equal(hash, DeviceFingerprint.Hash("  4c4c4544-0042-3510\t"));
        Assert.True(DeviceFingerprint.IsDigest(hash));
    }
}
