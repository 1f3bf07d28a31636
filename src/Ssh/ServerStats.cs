/*
 * Collects a remote host's OS, kernel, CPU, core count, memory and disks from one shell command.
 * The command marks each section of its output with a line starting with "##". HostInfo.Command is
 * run remotely and its output text goes to HostInfo.Parse, which groups lines by section and gives
 * each group to a small parser. Missing or unparsable sections become empty strings, zero or an
 * empty disk list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lanvivik.Core.Ssh;

public sealed record DiskInfo(string Device, string Mount, long TotalBytes, long UsedBytes)
{
    /// <summary>
    /// The value is clamped to 0..1, and a zero or negative total gives 0 instead of dividing by
    /// zero.
    /// </summary>
    public double UsedFraction => TotalBytes <= 0 ? 0 : Math.Clamp((double)UsedBytes / TotalBytes, 0, 1);
}

public sealed record HostInfo(string Os, string Kernel, string Cpu, int Cores,
    long MemoryBytes, IReadOnlyList<DiskInfo> Disks)
{
    /// <summary>El bloque de memoria combina el tamaño de bloque hotplug con el número de bloques marcados online
    /// (`online` simplemente no existe fuera de Linux/memory-hotplug, así que suele quedar como fallback).</summary>
    public const string Command =
        "echo '##OS'; cat /etc/os-release 2>/dev/null; " +
        "echo '##KERNEL'; uname -sr 2>/dev/null; " +
        "echo '##CPU'; { grep -m1 -E '^(model name|Model|Hardware|cpu model)' /proc/cpuinfo 2>/dev/null || sysctl -n machdep.cpu.brand_string 2>/dev/null; } | cut -d: -f2-; " +
        "echo '##CORES'; nproc 2>/dev/null || getconf _NPROCESSORS_ONLN 2>/dev/null || grep -c ^processor /proc/cpuinfo 2>/dev/null; " +
        "echo '##MEM'; grep MemTotal /proc/meminfo 2>/dev/null || sysctl -n hw.physmem 2>/dev/null; " +
        "echo \"MemBlocks: $(cat /sys/devices/system/memory/block_size_bytes 2>/dev/null) $(cat /sys/devices/system/memory/memory*/online 2>/dev/null | grep -c 1)\"; " +
        "echo '##DISK'; df -P -B1 -x tmpfs -x devtmpfs -x squashfs -x overlay -x efivarfs 2>/dev/null || df -P -k 2>/dev/null";

    /// <summary>
    /// A mount is dropped if it equals one of these or lies below one, so /boot also removes
    /// /boot/efi but not /bootstrap.
    /// </summary>
    private static readonly string[] SkippedMounts = ["/dev", "/proc", "/sys", "/run", "/snap", "/boot", "/efi", "/var/lib/docker"];

    public static HostInfo Parse(string output)
    {
        var sections = new Dictionary<string, List<string>>();
        var current = "";
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // A repeated marker restarts that section's list. Lines before the first marker are
            // ignored, and so are blank lines.
            if (line.StartsWith("##", StringComparison.Ordinal))
            {
                current = line[2..].Trim();
                sections[current] = [];
            }
            else if (current.Length > 0 && line.Trim().Length > 0)
                sections[current].Add(line);
        }
        List<string> Section(string name) => sections.GetValueOrDefault(name) ?? [];

        var os = OsName(Section("OS"));
        var kernel = Section("KERNEL").FirstOrDefault()?.Trim() ?? "";
        var cpu = CpuName(Section("CPU").FirstOrDefault() ?? "");
        var cores = int.TryParse(Section("CORES").FirstOrDefault()?.Trim(), out var n) ? n : 0;
        var memory = Memory(Section("MEM"));
        return new HostInfo(os, kernel, cpu, cores, memory, ParseDisks(Section("DISK")));
    }

    private static string OsName(List<string> lines)
    {
        var values = new Dictionary<string, string>();
        foreach (var line in lines)
        {
            var parts = line.Split('=', 2);
            if (parts.Length == 2)
                values[parts[0].Trim()] = parts[1].Trim().Trim('"');
        }
        // PRETTY_NAME wins when it is present and non-empty. Otherwise NAME is joined with
        // VERSION, or with VERSION_ID, so NAME=Debian with VERSION_ID=12 gives "Debian 12".
        if (values.TryGetValue("PRETTY_NAME", out var pretty) && pretty.Length > 0)
            return pretty;
        var name = values.GetValueOrDefault("NAME", "");
        var version = values.GetValueOrDefault("VERSION", values.GetValueOrDefault("VERSION_ID", ""));
        return (name + " " + version).Trim();
    }

    private static string CpuName(string line)
    {
        // Removes trademark marks and filler words, then collapses the spaces, so " Intel(R)
        // Core(TM) i7 CPU @ 2.60GHz" becomes "Intel Core i7 @ 2.60GHz".
        var cleaned = line.Replace("(R)", "").Replace("(TM)", "").Replace("(r)", "").Replace("(tm)", "")
            .Replace(" CPU ", " ").Replace(" Processor", "");
        return string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static long Memory(List<string> lines)
    {
        var total = MemTotal(lines.FirstOrDefault(l => !l.StartsWith("MemBlocks", StringComparison.Ordinal)) ?? "");
        var blocks = (lines.FirstOrDefault(l => l.StartsWith("MemBlocks", StringComparison.Ordinal)) ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The line must split into exactly three tokens: the label, a hex block size and a count
        // of online blocks. An empty block-size file leaves fewer tokens and skips this path. The
        // bounds keep block * online from overflowing.
        if (blocks.Length == 3
            && long.TryParse(blocks[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var block)
            && long.TryParse(blocks[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var online)
            && block > 0 && online > 0 && online < 1_000_000 && block < long.MaxValue / online)
        {
            var reported = block * online;
            // The block-based size is used only when MemTotal is unknown or the size lies between
            // MemTotal and 125% of it. For example, 134217728 x 64 = 8589934592 against 8192000000
            // is accepted.
            if (total == 0 || (reported >= total && reported <= total + total / 4))
                return reported;
        }
        return total;
    }

    private static long MemTotal(string line)
    {
        // Takes the first integer on the line and multiplies by 1024 when the line mentions kB, so
        // "MemTotal: 16318480 kB" yields 16710123520 bytes. A bare sysctl number is taken as
        // bytes.
        var numbers = line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => long.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)).ToList();
        if (numbers.Count == 0 || !long.TryParse(numbers[0], out var value))
            return 0;
        return line.Contains("kB", StringComparison.OrdinalIgnoreCase) ? value * 1024 : value;
    }

    private static List<DiskInfo> ParseDisks(List<string> lines)
    {
        var disks = new List<DiskInfo>();
        if (lines.Count == 0)
            return disks;
        // The header line sets the unit. A header with 1024-blocks or 1K-blocks means kilobyte
        // counts, and any other header means bytes.
        var block = lines[0].Contains("1024-blocks", StringComparison.OrdinalIgnoreCase)
            || lines[0].Contains("1K-blocks", StringComparison.OrdinalIgnoreCase)
            ? 1024L : 1L;
        foreach (var line in lines.Skip(1))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 6 || !long.TryParse(fields[1], out var total) || !long.TryParse(fields[2], out var used))
                continue;
            var mount = string.Join(' ', fields.Skip(5));
            if (total <= 0 || SkippedMounts.Any(s => mount == s || mount.StartsWith(s + "/", StringComparison.Ordinal)))
                continue;
            disks.Add(new DiskInfo(fields[0], mount, total * block, used * block));
        }
        return disks;
    }

    public static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var unit = 0;
        // Moves up a unit once the value reaches 1000 but divides by 1024, so 1000 bytes shows as
        // "1 KB" and 1536 as "1.5 KB". Values under 10 keep one decimal.
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return (unit == 0 ? value.ToString("0") : value.ToString(value < 10 ? "0.#" : "0")) + " " + units[unit];
    }
}
