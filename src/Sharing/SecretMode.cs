namespace Lanvivik.Core.Sharing;

/// <summary>How the secrets of a shared package are protected.</summary>
public enum SecretMode : byte
{
    /// <summary>The package is enciphered under a password.</summary>
    Password = 1,

    /// <summary>Each connection's secret is enciphered for the recipients it was sent to.</summary>
    Recipients = 2,
}
