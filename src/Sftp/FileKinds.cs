namespace Lanvivik.Core.Sftp;

/// <summary>
/// De qué <b>tipo</b> es un fichero de la lista, a partir de su nombre: primero por nombre
/// completo (<c>Makefile</c>, <c>.bashrc</c>, <c>id_rsa</c>...), luego por extensión. Lo que no
/// se conoce cae en <see cref="FileKind.Other"/>.
/// </summary>
public static class FileKinds
{
    /// <summary>Una tabla de extensiones a tipos, sin distinguir mayúsculas de minúsculas.</summary>
    private static Dictionary<string, FileKind> Build(params (FileKind Kind, string Extensions)[] groups)
    {
        var table = new Dictionary<string, FileKind>(StringComparer.OrdinalIgnoreCase);
        foreach (var (kind, extensions) in groups)
            foreach (var extension in extensions.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                table[extension] = kind;
        return table;
    }

    private static readonly Dictionary<string, FileKind> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        // Nombres completos, sin mirar la extensión.
        [".bashrc"] = FileKind.Script,
        [".bash_profile"] = FileKind.Script,
        [".bash_logout"] = FileKind.Script,
        [".bash_aliases"] = FileKind.Script,
        [".profile"] = FileKind.Script,
        [".zshrc"] = FileKind.Script,
        [".zprofile"] = FileKind.Script,
        [".kshrc"] = FileKind.Script,
        [".cshrc"] = FileKind.Script,
        ["makefile"] = FileKind.Script,
        ["dockerfile"] = FileKind.Script,
        ["vagrantfile"] = FileKind.Script,
        ["jenkinsfile"] = FileKind.Script,
        ["rakefile"] = FileKind.Script,
        ["gemfile"] = FileKind.Script,

        [".bash_history"] = FileKind.Log,
        [".zsh_history"] = FileKind.Log,
        [".mysql_history"] = FileKind.Log,
        [".python_history"] = FileKind.Log,
        [".psql_history"] = FileKind.Log,
        [".lesshst"] = FileKind.Log,
        [".viminfo"] = FileKind.Log,
        [".node_repl_history"] = FileKind.Log,
        [".sqlite_history"] = FileKind.Log,

        [".vimrc"] = FileKind.Config,
        [".gitconfig"] = FileKind.Config,
        [".gitignore"] = FileKind.Config,
        [".gitattributes"] = FileKind.Config,
        [".editorconfig"] = FileKind.Config,
        [".env"] = FileKind.Config,
        [".htaccess"] = FileKind.Config,
        [".npmrc"] = FileKind.Config,
        [".inputrc"] = FileKind.Config,
        [".screenrc"] = FileKind.Config,
        [".wgetrc"] = FileKind.Config,
        [".curlrc"] = FileKind.Config,
        [".dockerignore"] = FileKind.Config,
        ["hosts"] = FileKind.Config,
        ["fstab"] = FileKind.Config,
        ["crontab"] = FileKind.Config,
        ["passwd"] = FileKind.Config,
        ["group"] = FileKind.Config,
        ["sudoers"] = FileKind.Config,
        ["config"] = FileKind.Config,

        ["authorized_keys"] = FileKind.Key,
        ["known_hosts"] = FileKind.Key,
        ["id_rsa"] = FileKind.Key,
        ["id_dsa"] = FileKind.Key,
        ["id_ecdsa"] = FileKind.Key,
        ["id_ed25519"] = FileKind.Key,
        [".htpasswd"] = FileKind.Key,
        ["shadow"] = FileKind.Key,
        [".pgpass"] = FileKind.Key,
        [".my.cnf"] = FileKind.Key,
        [".netrc"] = FileKind.Key,

        ["readme"] = FileKind.Text,
        ["license"] = FileKind.Text,
        ["changelog"] = FileKind.Text,
        ["authors"] = FileKind.Text,
        ["copying"] = FileKind.Text,
        ["todo"] = FileKind.Text,
    };

    private static readonly Dictionary<string, FileKind> Extensions = Build(
        (FileKind.Text, "txt md markdown rst nfo text rtf"),

        (FileKind.Script, "sh bash zsh ksh csh fish bat cmd ps1 psm1 awk sed pl pm py rb lua tcl php"),

        (FileKind.Code, "c h cpp hpp cc cs java kt go rs swift js mjs ts tsx jsx vue html htm xhtml " +
                        "css scss less xml xsl xsd svg json json5 sql r m scala dart asm s vb groovy gradle"),

        (FileKind.Config, "conf cnf cfg ini yml yaml toml properties env service socket timer mount target " +
                          "rules repo list desktop plist reg tf tfvars lock htaccess editorconfig"),

        (FileKind.Log, "log out err trace journal"),

        (FileKind.Archive, "zip tar gz tgz bz2 tbz tbz2 xz txz zst lz lz4 7z rar cab iso img jar war ear rpm deb " +
                           "apk pkg dmg cpio z"),

        (FileKind.Database, "db sqlite sqlite3 mdb accdb dbf frm ibd myd myi dump rdb"),

        (FileKind.Image, "png jpg jpeg gif bmp ico webp tif tiff psd heic avif"),

        (FileKind.Pdf, "pdf"),

        (FileKind.Word, "doc docx odt"),

        (FileKind.Sheet, "xls xlsx ods csv tsv"),

        (FileKind.Audio, "mp3 wav ogg flac m4a aac wma opus"),

        (FileKind.Video, "mp4 mkv avi mov wmv webm flv mpg mpeg m4v"),

        // Llaves y almacenes de claves.
        (FileKind.Key, "key pem ppk pub gpg asc kdbx jks keystore"),

        (FileKind.Certificate, "crt cer der p12 pfx csr p7b ca-bundle"),

        (FileKind.Executable, "exe dll so bin msi com run appimage elf o a ko pyc class")
    );

    /// <summary>
    /// El tipo de un fichero. Primero se mira el nombre completo; luego la extensión, hasta tres
    /// empezando por la última, porque <c>nginx.conf.old</c>, <c>hosts.1</c> o
    /// <c>informe.pdf.2024</c> llevan detrás restos de copias o versiones. Sólo se quitan
    /// extensiones que son ruido, y si lo que queda es un nombre conocido, vale ése. Lo demás que
    /// lleve <c>.log</c> o acabe en <c>_log</c> es un registro.
    /// </summary>
    public static FileKind Of(string? name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return FileKind.Other;

        // The whole name is tried first, so ".env" is a config file before ".env" is ever read as
        // a dot-leading name with no extension.
        if (Names.TryGetValue(name, out var kind))
            return kind;

        var current = name;
        for (var i = 0; i < 3; i++)
        {
            var index = current.LastIndexOf('.');
            // An index of 0 means a dot-file like ".bashrc" with no other dot, which is not
            // treated as having an extension.
            if (index <= 0 || index == current.Length - 1)
                break; // sin extensión, o con el punto al principio o al final

            var extension = current[(index + 1)..];
            if (Extensions.TryGetValue(extension, out kind))
                return kind;

            // Sólo se quita lo que se sabe que es ruido: lo no reconocido se queda como está.
            if (!IsNoise(extension))
                break;
            current = current[..index];
        }

        // Example: "hosts.1" strips ".1" to "hosts" and gives Config; an unstripped name was
        // already looked up above.
        if (current.Length < name.Length && Names.TryGetValue(current, out kind))
            return kind;

        // Example: "app.log.gz.enc" matches no extension, but it contains ".log" and so becomes
        // Log.
        return name.Contains(".log", StringComparison.OrdinalIgnoreCase) ||
               name.EndsWith("_log", StringComparison.OrdinalIgnoreCase) ? FileKind.Log : FileKind.Other;
    }

    /// <summary>
    /// Una extensión que no dice nada de qué es el fichero: copias, restos y versiones que se
    /// añaden al nombre de origen (<c>.bak</c>, <c>.old</c>, <c>.1</c>...).
    /// </summary>
    private static bool IsNoise(string extension)
    {
        // An empty extension never gets here, because a trailing dot ends the loop first.
        if (extension.All(char.IsAsciiDigit)) return true; // versiones y partes: .1, .01, .2

        return extension.ToLowerInvariant() is
            "bak" or "old" or "swp" or "swo" or "tmp" or "new" or "orig" or "save" or "dist" or "default" or
            "example" or "rpmsave" or "sample" or "rpmnew" or "backup" or "disabled" or "dpkg-old" or "dpkg-dist";
    }
}
