namespace Lanvivik.Core.Sharing;

/// <summary>
/// Thrown when a secret or its key cannot be read. The message is meant to be shown as is.
/// </summary>
public sealed class SecretTextException : Exception
{
    public SecretTextException(string message) : base(message) { }
}

/// <summary>El secreto estaba caducado, y el remedio no es volver a intentarlo.</summary>
public sealed class SecretExpiredException : Exception
{
    /// <summary>
    /// The moment the secret stopped being valid.
    /// </summary>
    public DateTimeOffset Expired { get; }
}

/// <summary>Lo que dice una cadena protegida sin haberla abierto: para mostrarlo sin pedir nada.</summary>
public sealed record SecretInfo(SecretMode Mode, DateTimeOffset? Expires, IReadOnlyList<string> RecipientIds);

/// <summary>
/// OpenedWith is nullable, so a secret can be opened without naming which identity did it.
/// </summary>
public sealed record SecretOpened(string Text, SecretInfo Info, Guid? OpenedWith);
