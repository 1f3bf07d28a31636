namespace Lanvivik.Core.Jumps;

// El estado de un salto tal y como lo muestra Conexiones, y del de un reenvío.
/// <summary>
///     Lo que Conexiones pinta de un salto: si está conectado, cuantos usos tiene y
///     cuantos reenvíos lo llevan.
/// </summary>
public readonly record struct JumpStatus(bool Connected, int Uses, int Forwards);

/// <summary>Cómo está un reenvío que va por un salto.</summary>
public readonly record struct ForwardStatus(bool Running, string? Error);
