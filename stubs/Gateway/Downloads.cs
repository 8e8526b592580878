// Stand-in for the game gateway's download storage (the build zips, the launcher installer and the
// media art): builds a zip per game build holding a small executable script as the game, an
// installer script for the launcher's builds, and a blank PNG for every picture.
using System.IO.Compression;
using System.Text;
using ZaltatecGames.ClientModels;

namespace Gateway;

public static class Downloads
{
    /// <summary>rwxr-xr-x on a regular file, as zip external attributes carry it (mode << 16).</summary>
    private const int ExecutableFileAttributes = (0x8000 | 0b111_101_101) << 16;
    private const int RegularFileAttributes = (0x8000 | 0b110_100_100) << 16;

    public static string ZipFileName(SeedEntry entry, GameBuild build) =>
        $"{Path.GetFileNameWithoutExtension(entry.Executable)}-{build.BuildVersion}.zip";

    /// <summary>The file the launcher build's URL names: the launcher reads the installer's name from it.</summary>
    public const string InstallerFileName = "RenneNoSetup.exe";

    public static byte[] BuildGameZip(SeedEntry entry, GameBuild build)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var exe = archive.CreateEntry(entry.Executable, CompressionLevel.Optimal);
            exe.ExternalAttributes = ExecutableFileAttributes;
            using (var writer = new StreamWriter(exe.Open(), new UTF8Encoding(false)))
                writer.Write(GameScript(entry.Meta.Name, build.BuildVersion));

            var version = archive.CreateEntry("version.txt", CompressionLevel.Optimal);
            version.ExternalAttributes = RegularFileAttributes;
            using (var writer = new StreamWriter(version.Open(), new UTF8Encoding(false)))
                writer.Write($"{entry.Meta.Name} {build.BuildVersion} (build {build.Id})\n");
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// The game: reads the launch token that the launcher writes to its shared folder
    /// (PathHelper.GetSharedDirectory()/game-launch-token.json), logs what it found to game.log
    /// beside itself and to stdout, and exits after a few seconds.
    /// </summary>
    private static string GameScript(string gameName, string buildVersion) =>
        $$"""
        #!/bin/sh
        # Stand-in game built by the gateway stand-in: reads the launcher's launch token and exits
        # after a few seconds.
        GAME_NAME={{ShellQuote(gameName)}}
        BUILD_VERSION={{ShellQuote(buildVersion)}}
        DIR=$(cd "$(dirname "$0")" && pwd)
        LOG="$DIR/game.log"
        TOKEN_FILE="$HOME/.local/share/Zaltatec Games/Shared/game-launch-token.json"

        say() {
            echo "[$GAME_NAME $BUILD_VERSION] $*"
            echo "$(date -u +%Y-%m-%dT%H:%M:%SZ) $*" >> "$LOG"
        }

        # Value of a top-level string or number field of the token's JSON.
        field() {
            sed -n 's/.*"'"$1"'"[[:space:]]*:[[:space:]]*"\{0,1\}\([^",}]*\).*/\1/p' "$TOKEN_FILE" | head -n 1
        }

        say "started (pid $$) with arguments: $*"
        if [ -f "$TOKEN_FILE" ]; then
            ACCESS_TOKEN=$(field accessToken)
            REFRESH_TOKEN=$(field refreshToken)
            say "launch token: playerId=$(field playerId) gatewayUrl=$(field gatewayUrl) hostKey=$(field hostKey) timestamp=$(field timestamp) accessToken=${#ACCESS_TOKEN} chars refreshToken=${#REFRESH_TOKEN} chars"
        else
            say "no launch token at $TOKEN_FILE; the player would have to sign in"
        fi
        sleep "${GAME_SECONDS:-5}"
        say "exiting"

        """;

    /// <summary>The launcher installer: records its arguments and exits.</summary>
    public static byte[] InstallerScript(GameBuild build) => Encoding.UTF8.GetBytes(
        $$"""
        #!/bin/sh
        # Stand-in launcher installer (version {{build.BuildVersion}}, build {{build.Id}}) served by the
        # gateway stand-in: records its arguments and exits.
        LOG="${TMPDIR:-/tmp}/zaltatec-launcher-installer.log"
        echo "$(date -u +%Y-%m-%dT%H:%M:%SZ) installer {{build.BuildVersion}} ran as $0 with arguments: $*" >> "$LOG"
        echo "[installer {{build.BuildVersion}}] arguments: $* (recorded in $LOG)"
        exit 0

        """);

    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>A 16:9 dark grey PNG, the placeholder for every picture.</summary>
    public static byte[] BlankPng { get; } = BuildPng(320, 180, 0x2b);

    private static byte[] BuildPng(int width, int height, byte grey)
    {
        // 8-bit greyscale rows, each preceded by filter type 0.
        var raw = new byte[(width + 1) * height];
        for (var y = 0; y < height; y++)
            Array.Fill(raw, grey, y * (width + 1) + 1, width);

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(raw);

        var header = new byte[13];
        WriteBigEndian(header, 0, (uint)width);
        WriteBigEndian(header, 4, (uint)height);
        header[8] = 8; // bit depth
        header[9] = 0; // greyscale

        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var length = new byte[4];
        WriteBigEndian(length, 0, (uint)data.Length);
        png.Write(length);
        var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(typeAndData);
        var crc = new byte[4];
        WriteBigEndian(crc, 0, Crc32(typeAndData));
        png.Write(crc);
    }

    private static void WriteBigEndian(byte[] target, int offset, uint value)
    {
        target[offset] = (byte)(value >> 24);
        target[offset + 1] = (byte)(value >> 16);
        target[offset + 2] = (byte)(value >> 8);
        target[offset + 3] = (byte)value;
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
