using System.Collections.Concurrent;
using Renci.SshNet;
using Renci.SshNet.Common;
using Lanvivik.Core.Models;

namespace Lanvivik.Core.Ssh;

/// <summary>
/// Acceso SSH de una ficha: credenciales conocidas, claves del agente y, si no, la contraseña que escriba el usuario.
/// </summary>
public static class SshLogin
{
    /// <summary>Las contraseñas escritas pendientes de guardar, keyed by connection id.</summary>
    static readonly ConcurrentDictionary<Guid, string> TypedPasswords = new();

    /// <summary>Veces que se pide una contraseña nueva antes de rendirse.</summary>
    public const int MaxPasswordAttempts = 3;

    /// <summary>True si conectar necesita contraseña escrita por el usuario (AuthMethod: solo se usa contraseña).</summary>
    public static bool NeedsCredentials(ConnectionEntry entry) =>
        entry.AuthMethod == AuthMethod.Password && string.IsNullOrEmpty(entry.Password);

    /// <summary>La contraseña escrita ya no vale: el próximo intento debe pedirla otra vez.</summary>
    public static void Forget(ConnectionEntry entry)
    {
        // Only the in-memory typed password is dropped; a password saved on the entry itself is
        // left untouched.
        TypedPasswords.TryRemove(entry.Id, out _);
    }

    /// <summary>
    /// Conecta y, si hace falta, consigue credenciales: contraseña recién escrita
    /// y claves de los agentes SSH conocidos. Pregunta por la contraseña solo si lo demás ha fallado.
    /// Con <paramref name="profile"/> recorre el perfil de acceso en su lugar.
    /// <paramref name="askPassword"/> recibe el número de intento (empieza en 1).
    /// </summary>
    /// <param name="connect">
    /// Hace la conexión SSH real con las credenciales dadas (null = sin ellas).
    /// Lanza <see cref="SshAuthenticationException"/> si el servidor las rechaza.
    /// </param>
    public static async Task ConnectAsync(
        ConnectionEntry entry,
        Func<SshCredentials?, Task> connect,
        Func<int, Task<string?>> askPassword,
        Func<IReadOnlyList<IPrivateKeySource>> findAgentKeys,
        Action<string>? report = null,
        ProfileLogin? profile = null)
    {
        // A profile replaces the whole entry flow below, including the NeedsCredentials shortcut.
        if (profile is not null)
        {
            await ConnectWithProfileAsync(entry, profile, connect, askPassword, findAgentKeys, report)
                .ConfigureAwait(false);
            return;
        }

        // Entries with a saved password or non-password auth connect once with no credentials, and
        // any rejection propagates to the caller.
        if (!NeedsCredentials(entry))
        {
            await connect(null).ConfigureAwait(false);
            return;
        }

        // Agent lookup runs on the thread pool because findAgentKeys is synchronous and may block.
        var keys = await Task.Run(findAgentKeys).ConfigureAwait(false);
        TypedPasswords.TryGetValue(entry.Id, out var password);

        // Keys and a remembered password go together in one connect call, so one rejection
        // discards both.
        if (keys.Count > 0 || password is not null)
        {
            if (keys.Count > 0)
                report?.Invoke($"Sin contraseña guardada. Probando {keys.Count} clave(s) del agente SSH...");
            try
            {
                await connect(new SshCredentials(password, keys, null)).ConfigureAwait(false);
                return;
            }
            catch (SshAuthenticationException)
            {
                // After a rejection the remembered password is stale, so it is dropped before the
                // user is asked.
                Forget(entry);
                if (keys.Count > 0) report?.Invoke("El servidor no aceptó las claves del agente SSH.");
            }
        }
        else
        {
            report?.Invoke("Sin contraseña guardada y sin claves en agentes SSH (Pageant, OpenSSH).");
        }

        // A null user means the connection uses the entry's own username.
        await AskAndConnectAsync(entry, null, connect, askPassword, report).ConfigureAwait(false);
    }

    /// <summary>
    /// El recorrido de un acceso con perfil:
    /// 1. las claves ligadas, de la que gustó la última vez primero y así hasta cinco;
    /// 2. la contraseña del perfil, si tiene, o la escrita antes, junto con
    /// 3. el agente SSH, si el perfil lo pide;
    /// 4. y por último preguntar por la contraseña, como cualquier ficha con usuario no guardado.
    /// Autenticarse con el agente con usuario vacío falla de raíz: por eso el perfil siempre manda
    /// el suyo.
    /// </summary>
    static async Task ConnectWithProfileAsync(
        ConnectionEntry entry,
        ProfileLogin login,
        Func<SshCredentials?, Task> connect,
        Func<int, Task<string?>> askPassword,
        Func<IReadOnlyList<IPrivateKeySource>> findAgentKeys,
        Action<string>? report)
    {
        var profile = login.Profile;
        var user = profile.Username.Trim();
        // A blank or whitespace-only username is rejected before any key file is read.
        if (user.Length == 0)
            throw new ArgumentException($"El perfil de acceso \"{profile.Name}\" no tiene usuario.");

        // Trying at most five keys bounds the number of failed authentications sent to the server;
        // with seven keys only the first five after reordering are tried.
        var keys = OrderKeys(profile.Keys, login.LastKeyPath);
        if (keys.Count > 5)
        {
            report?.Invoke($"El perfil \"{profile.Name}\" tiene {keys.Count} claves; se prueban 5.");
            keys = keys.Slice(0, 5);
        }

        // Cada clave que el servidor rechaza se desecha.
        var load = login.LoadKey ?? LoadKeyFile;
        foreach (var key in keys)
        {
            var name = Path.GetFileName(key.Path);
            IPrivateKeySource source;
            try
            {
                // A key that cannot be loaded (missing file, wrong passphrase) is reported and
                // skipped rather than ending the login.
                source = await Task.Run(() => load(key)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                report?.Invoke($"No se pudo leer la clave {name}: {ex.Message}");
                continue;
            }

            report?.Invoke($"Probando clave {name}...");
            try
            {
                await connect(new SshCredentials(null, new[] { source }, user)).ConfigureAwait(false);
                // KeyAccepted runs only after a successful connect, so LastKeyPath can put this
                // key first next time.
                login.KeyAccepted?.Invoke(key.Path);
                return;
            }
            catch (SshAuthenticationException)
            {
                (source as IDisposable)?.Dispose();
                report?.Invoke($"El servidor no aceptó la clave {name}.");
            }
        }

        IReadOnlyList<IPrivateKeySource> agentKeys = profile.UseAgent
            ? await Task.Run(findAgentKeys).ConfigureAwait(false)
            : Array.Empty<IPrivateKeySource>();

        TypedPasswords.TryGetValue(entry.Id, out var typed);
        // A non-empty profile password takes precedence over one the user typed earlier.
        var password = string.IsNullOrEmpty(profile.Password) ? typed : profile.Password;

        if (agentKeys.Count > 0 || password is not null)
        {
            if (agentKeys.Count > 0)
                report?.Invoke($"Probando {agentKeys.Count} clave(s) del agente SSH...");
            try
            {
                await connect(new SshCredentials(password, agentKeys, user)).ConfigureAwait(false);
                return;
            }
            catch (SshAuthenticationException)
            {
                // The typed password is dropped even when the profile's own password was the one
                // sent.
                Forget(entry);
                report?.Invoke(string.IsNullOrEmpty(profile.Password)
                    ? agentKeys.Count > 0 ? "El servidor no aceptó las claves del agente SSH." : "Acceso denegado."
                    : $"El servidor no aceptó las credenciales del perfil \"{profile.Name}\".");
            }
        }

        await AskAndConnectAsync(entry, user, connect, askPassword, report).ConfigureAwait(false);
    }

    /// <summary>
    /// Pide la contraseña y vuelve a llamar a <paramref name="askPassword"/> si el servidor la rechaza.
    /// <paramref name="user"/> lleva el del perfil, o null para el de la ficha. La que se confirma va a
    /// memoria.
    /// </summary>
    static async Task AskAndConnectAsync(
        ConnectionEntry entry,
        string? user,
        Func<SshCredentials?, Task> connect,
        Func<int, Task<string?>> askPassword,
        Action<string>? report)
    {
        // The loop ends in one of three ways: a null answer cancels, a successful connect returns,
        // or the last rejection propagates once attempt reaches MaxPasswordAttempts (the filter no
        // longer catches it).
        for (var attempt = 1; ; attempt++)
        {
            var password = await askPassword(attempt).ConfigureAwait(false);
            if (password is null) throw new OperationCanceledException("Conexión cancelada.");

            try
            {
                await connect(new SshCredentials(password, Array.Empty<IPrivateKeySource>(), user))
                    .ConfigureAwait(false);
                // The password is remembered only after the server accepts it.
                TypedPasswords[entry.Id] = password;
                return;
            }
            catch (SshAuthenticationException) when (attempt < MaxPasswordAttempts)
            {
                report?.Invoke("Acceso denegado.");
            }
        }
    }

    /// <summary>
    /// Las claves en el orden en que se prueban: la última que gustó va primero y el resto detrás
    /// en su orden, sin rutas vacías ni repetidas.
    /// </summary>
    static List<ProfileKey> OrderKeys(IEnumerable<ProfileKey> keys, string? lastKeyPath)
    {
        var list = keys
            .Where(k => !string.IsNullOrWhiteSpace(k.Path))
            .DistinctBy(k => k.Path.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToList();

        var last = list.FindIndex(k => string.Equals(k.Path.Trim(), lastKeyPath, StringComparison.OrdinalIgnoreCase));
        // An index of 0 is already first, and -1 (not found or null lastKeyPath) leaves the order
        // unchanged.
        if (last > 0)
        {
            var key = list[last];
            list.RemoveAt(last);
            list.Insert(0, key);
        }
        return list;
    }

    static IPrivateKeySource LoadKeyFile(ProfileKey key) => SshConnectionFactory.LoadKeyFile(key.Path, key.Passphrase);
}
