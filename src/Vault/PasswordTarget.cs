/*
 * Values are distinct powers of two, so several targets combine; None is zero.
 */
namespace Lanvivik.Core.Vault;

[Flags]
public enum PasswordTarget
{
    None = 0,
    Database = 1,
    Linux = 2,
    Windows = 4,
    Keyboard = 8,
    Mobile = 16,
}
