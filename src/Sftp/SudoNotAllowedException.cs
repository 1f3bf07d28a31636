namespace Lanvivik.Core.Sftp;

/// <summary>El sudoers del servidor no permite esta operación con sudo (tras preguntárselo).</summary>
public sealed class SudoNotAllowedException(string message) : Exception(message);
