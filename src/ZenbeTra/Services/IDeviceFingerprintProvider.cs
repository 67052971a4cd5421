/*
 * Supplies this device's fingerprint as an already hashed string.
 */
namespace ZenbeTra.Services;

public interface IDeviceFingerprintProvider
{
    string GetFingerprintHash();
}
