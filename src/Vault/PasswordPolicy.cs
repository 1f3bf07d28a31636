namespace Lanvivik.Core.Vault;

/// <summary>
/// The rule a master password must meet, shared by create and change so they
/// never disagree about what counts as acceptable.
/// </summary>
/// <remarks>
/// Asks for mixed character types, but lets a long passphrase through so it
/// is not forced to carry tricks.
/// </remarks>
public static class PasswordPolicy
{
    public const int MinimumLength = 12;

    /// <summary>
    /// At that length or more, a passphrase is accepted as it is. The entropy of a
    /// phrase comes from its length, and forcing an extra digit or capital
    /// into one is what makes it worse, not better.
    /// </summary>
    public const int PassphraseLength = 20;

    private const int RequiredClasses = 3;

    /// <summary>What the user is shown when the check fails.</summary>
    public static string Description =>
        $"Mínimo {MinimumLength} caracteres con al menos {RequiredClasses} de estos tipos: minúsculas, mayúsculas, " +
        $"números y símbolos. O una frase de {PassphraseLength} caracteres o más.";

    /// <summary>What is wrong with the password, or null when it passes.</summary>
    public static string? Check(string password)
    {
        // Length is counted in UTF-16 code units, so a character outside the basic plane counts
        // twice.
        if (password.Length < MinimumLength)
        {
            return $"La contraseña debe tener al menos {MinimumLength} caracteres.";
        }

        // A long repetition is not a strong password however many classes it holds.
        if (password.Distinct().Count() < 5)
        {
            return "La contraseña repite demasiado los mismos caracteres.";
        }

        if (password.Length >= PassphraseLength)
        {
            return null;
        }

        var classes = (password.Any(char.IsLower) ? 1 : 0)
            + (password.Any(char.IsUpper) ? 1 : 0)
            + (password.Any(char.IsDigit) ? 1 : 0)
            + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        return classes < RequiredClasses
            ? $"Combina al menos {RequiredClasses} tipos: minúsculas, mayúsculas, números y símbolos " +
                $"(o usa una frase de {PassphraseLength} caracteres o más)."
            : null;
    }
}
