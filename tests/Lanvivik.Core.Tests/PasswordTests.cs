/*
 * Tests for the password generator, its symbol rules and entropy, and for the master password
 * policy.
 */
using Lanvivik.Core.Vault;

namespace Lanvivik.Core.Tests;

public class PasswordGeneratorTests
{
    [Fact]
    public void GeneratesFromEveryChosenClassWithinTheTargetsSymbols()
    {
        // Over 50 passwords of 12 characters for Linux, each one holds every class, uses only
        // Linux symbols and has no ambiguous characters.
        var options = new PasswordOptions { Length = 12, Targets = PasswordTarget.Linux };
        foreach (var password in PasswordGenerator.Generate(options, 50))
        {
            Assert.Equal(12, password.Length);
            Assert.Contains(password, char.IsUpper);
            Assert.Contains(password, char.IsLower);
            Assert.Contains(password, char.IsDigit);
            Assert.All(password.Where(c => !char.IsLetterOrDigit(c)), c => Assert.Contains(c, PasswordGenerator.SymbolsFor(PasswordTarget.Linux)));
            Assert.Contains(password, c => !char.IsLetterOrDigit(c));
            Assert.DoesNotContain(password, PasswordGenerator.Ambiguous.Contains);
        }
    }

    [Fact]
    public void SymbolRulesHexAndPronounceableShapes()
    {
        Assert.Equal("!*+-.=_~", PasswordGenerator.AllowedSymbols(new() { Targets = PasswordTarget.Database | PasswordTarget.Windows }));
        // A custom "#" that Linux does not allow leaves no symbols.
        Assert.Equal("", PasswordGenerator.AllowedSymbols(new() { CustomSymbols = "#", Targets = PasswordTarget.Linux }));
        // Spaces and repeats are removed from custom symbols, keeping the order each character
        // first appears in.
        Assert.Equal("#|a", PasswordGenerator.AllowedSymbols(new() { CustomSymbols = "# #|a|", ExcludeAmbiguous = false }));
        Assert.Equal(PasswordGenerator.StandardSymbols, PasswordGenerator.SymbolsFor(PasswordTarget.None));

        Assert.Matches("^[0-9a-f]{5}$", PasswordGenerator.Generate(new PasswordOptions { Hex = true, Length = 5 }));
        // Five hex characters at 4 bits each give 20 bits.
        Assert.Equal(20, PasswordGenerator.Entropy(new PasswordOptions { Hex = true, Length = 5 }));
        // 30 bits over 10 characters is 3 bits each, which is a pool of eight digits once the
        // ambiguous ones are excluded by default.
        Assert.Equal(30, PasswordGenerator.Entropy(new PasswordOptions { Length = 10, Uppercase = false, Lowercase = false, Symbols = false }), 6);
        Assert.Equal(0, PasswordGenerator.Entropy(new PasswordOptions { Uppercase = false, Lowercase = false, Digits = false, Symbols = false }));

        var spoken = PasswordGenerator.Generate(new PasswordOptions { Pronounceable = true, Uppercase = false, Digits = false, Symbols = false, Length = 10 });
        // Ten letters form five consonant-vowel pairs, drawn from a consonant set without l, q or
        // y.
        Assert.Matches("^([bcdfghjkmnprstvwxz][aeiou]){5}$", spoken);

        // A length of 0 throws, and so does a pool left empty once the custom symbol is filtered
        // out.
        Assert.Throws<ArgumentException>(() => PasswordGenerator.Generate(new PasswordOptions { Length = 0 }));
        Assert.Throws<ArgumentException>(() => PasswordGenerator.Generate(new PasswordOptions
            { Uppercase = false, Lowercase = false, Digits = false, CustomSymbols = "#", Targets = PasswordTarget.Linux }));
    }
}

public class PasswordPolicyTests
{
    [Theory]
    [InlineData("Corta1!", "al menos 12")]
    [InlineData("aaaaAAAA1111!!!!", "repite")]
    [InlineData("solominusculas1", "Combina")]
    [InlineData("Mayusculas-y-minus", null)]
    [InlineData("una frase larga sin mas trucos", null)]
    public void ChecksTheMasterPasswordRule(string password, string? complaint)
    {
        // The policy returns null when the password passes, and otherwise a message naming the
        // first rule broken.
        var result = PasswordPolicy.Check(password);
        if (complaint is null) Assert.Null(result);
        else Assert.Contains(complaint, result);
        Assert.Contains("12", PasswordPolicy.Description);
    }
}
