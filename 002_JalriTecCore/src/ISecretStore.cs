namespace JalriTec.Core;

/// <summary>Protects and unprotects secret bytes at rest.</summary>
public interface ISecretStore
{
    byte[] Protect(byte[] data);
    /// <summary>
    /// Takes bytes produced by Protect and returns the original data.
    /// </summary>
    byte[] Unprotect(byte[] data);
}
