namespace Lanvivik.Core.Sharing;

// Base64 sin relleno y con el alfabeto seguro para URL.
public static class Base64Url
{
    /// <summary>
    /// Example: 32 bytes become 44 base64 characters ending in one '='. Trimming the padding leaves
    /// 43.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Devuelve null si el texto no es base64url válido.</summary>
    public static byte[] TryDecode(string text)
    {
        var standard = text.Replace('-', '+').Replace('_', '/');
        // Padding restores a length that is a multiple of 4. For example, 43 characters get one
        // '=' to make 44, and a length that is already a multiple of 4 gets none.
        var padded = standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '=');
        try
        {
            // Characters outside the alphabet make this throw FormatException, which is reported
            // as null.
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
