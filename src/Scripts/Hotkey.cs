using System.Text.RegularExpressions;

namespace Lanvivik.Core.Scripts;

/// <summary>Una combinación de teclado para disparar un guion o un atajo de texto.</summary>
public sealed record Hotkey(bool Ctrl, bool Alt, bool Shift, string Key)
{
    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        if (Ctrl) sb.Append("Ctrl+");
        if (Alt) sb.Append("Alt+");
        if (Shift) sb.Append("Shift+");
        sb.Append(Key);
        return sb.ToString();
    }

    public static Hotkey? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        bool ctrl = false, alt = false, shift = false;
        string? key = null;
        // Empty pieces and surrounding spaces are dropped, so "Ctrl++Z" and "ctrl + z" parse the
        // same.
        foreach (var part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift" or "mayús" or "mayus": shift = true; break;
                default:
                    // A second non-modifier part makes the whole text invalid rather than picking
                    // one key.
                    if (key != null) return null;
                    key = part.ToUpperInvariant();
                    break;
            }
        }
        if (key == null) return null;
        // F1–F24 valen solas; una sola cifra o letra solo con Ctrl y Alt a la vez.
        bool funcion = Regex.IsMatch(key, @"^F([1-9]|1\d|2[0-4])$");
        bool unCaracter = Regex.IsMatch(key, @"^[A-Z0-9]$");
        // A bare letter or digit would be typed text, so it needs both Ctrl and Alt; Shift alone
        // never qualifies it.
        if (!funcion && !(unCaracter && ctrl && alt)) return null;
        return new Hotkey(ctrl, alt, shift, key);
    }

    /// <summary>Por qué una combinación no se puede usar, o null si se puede.</summary>
    public static string? ReservedReason(Hotkey hotkey, string? activateHotkey = null)
    {
        // Record equality compares all four fields, so the activation key must match modifiers and
        // key exactly.
        if (activateHotkey != null && TryParse(activateHotkey) == hotkey) return "Es la tecla para traer LanviVik al frente.";
        // Only a plain F10 is reserved; Shift+F10 or Ctrl+F10 pass.
        if (hotkey is { Ctrl: false, Alt: false, Shift: false, Key: "F10" }) return "F10 abre la barra de menú de Windows.";
        // Any Alt+F4 is reserved, with or without Ctrl or Shift.
        if (hotkey is { Alt: true, Key: "F4" }) return "Alt+F4 cierra la ventana.";
        if (hotkey is { Ctrl: true, Alt: false, Key: "F4" }) return "Ctrl+F4 cierra la pestaña.";
        return null;
    }

    /// <summary>Forma canónica para comparar, o null si el texto no es una combinación válida.
    /// "Ctrl+Z" y "ctrl + z" dan lo mismo; "Ctrl+2", "Super+X" y "F0" dan null.</summary>
    public static string? Normalize(string? text) => TryParse(text)?.ToString();
}
