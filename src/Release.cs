/*
 * Checks and installs a signed update package. Parse turns the release JSON into a Release and
 * throws unless its fields are in range and an RSA signature covers version, size and digest.
 * Extract then calls Verify to match the archive's length and SHA-256 against those signed values.
 * Only after that does it unpack an allow-listed set of entries into a new folder and confirm the
 * unpacked executable reports the same version. Every rejection surfaces as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Circle {
internal sealed class Release {
    /// <summary>
    /// Cap of 64 MiB (64 × 1048576 bytes), applied both to the declared archive size and to each
    /// unpacked entry.
    /// </summary>
    public const int Limit = 67108864;
    public const string App = "AlnoTor.exe";
    public string version { get; set; }
    public int size { get; set; }
    public string sha256 { get; set; }
    public string signature { get; set; }
    /// <summary>
    /// Compares against a fixed version, so "0.4.9" returns true and "0.4.8" returns false; Extract
    /// refuses anything not strictly newer.
    /// </summary>
    public static bool Newer(string value) { return Version.Parse(value) > Version.Parse("0.4.8"); }
    /// <summary>
    /// Every name here must appear in the archive, and these are the only root-level entries
    /// allowed besides the dist paths.
    /// </summary>
    public static readonly string[] Files = { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "LICENSE.txt", "NOTICE.txt", "LICENSE-react.txt", "LICENSE-react-dom.txt", "LICENSE-scheduler.txt", "README.txt", App };
    public static Release Parse(string json) {
        try {
            // Small length and depth limits keep the metadata parse bounded before any field is
            // checked.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 4 };
            var value = serializer.Deserialize<Release>(json);
            // Version must be exactly three dot-separated numbers with no leading zeros, each at
            // most 65534, so "1.02.0" and "1.2" fail. The digest must be 64 lowercase hex
            // characters.
            if (value == null || !Regex.IsMatch(value.version, @"\A(0|[1-9][0-9]{0,4})(\.(0|[1-9][0-9]{0,4})){2}\z") || value.version.Split('.').Any(x => int.Parse(x) > 65534) || value.size < 1 || value.size > Limit || !Regex.IsMatch(value.sha256, @"\A[a-f0-9]{64}\z")) throw new FormatException();
            // The signed message is four lines joined by "\n": a fixed prefix line, the version,
            // the size in invariant-culture digits, and the digest.
            var bytes = Encoding.UTF8.GetBytes(string.Join("\n", new[] { "AlnoTor/windows-x64/v1", value.version, value.size.ToString(CultureInfo.InvariantCulture), value.sha256 }));
            using (var key = RSA.Create()) {
                key.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String("l0Buv2N6VFz90fxyD7phid/jXkzQOKSE+C8LQ9+/wsM0p6PZVqTYPLag1m7ZxngwN+MKDtBHMmmn+NTajekHgPtPCQH1ZQn8iyQkWf03qFNOMhzRbmOGIav3JoXdAG5ZGY1Sk+6ZltaZlm9ftNXkZVSI4hwfFQA8/14b0WytXapIulBjeqKVzkF6djFQI9eomEqDhrgbicHEdW/GDGf3GsQdA+d9hgKRBB8yXWukVtev3afgo0R/KqfkYTLvROZKjq8tp9+jv+D/ugM+tYDFfXXwIe87LuKG/WCVSoXIZsnhSFo+XL51rosfhNXpRqbHXMOz54u3ANxavLDv/L/OsysCPZOdoO7zHd6NuNWv+iQmgHzqXpkxqqUuXGSFIFHnprdxKCgPk0xueS6ucF8ckvONvnn7eKMsL3Trop3tm6qfrsRgGeg+lAR4j81tUEUSEz7bqIGpMqlC6MozSj4fdu9JTiNPpHgEg6O8lxOqbVX0nFE4fUADoavJUNf7ccG5"), Exponent = new byte[] { 1, 0, 1 } });
                // Any failure here, including malformed base64 or a null signature, falls to the
                // catch below and is rethrown as InvalidDataException with the cause attached.
                if (!key.VerifyData(bytes, Convert.FromBase64String(value.signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException();
            }
            return value;
        } catch (Exception exception) { throw new InvalidDataException("Не удалось подтвердить подпись обновления. Установка отменена.", exception); }
    }
    /// <summary>
    /// Needs a seekable stream. It rewinds before hashing and again afterwards, so the caller reads
    /// from the start.
    /// </summary>
    public void Verify(Stream stream) {
        stream.Position = 0;
        using (var sha = SHA256.Create()) if (stream.Length != size || BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != sha256) throw new InvalidDataException("Архив повреждён. Повторите проверку.");
        stream.Position = 0;
    }
    public void Extract(Stream stream, string target) {
        // The target folder must not exist yet, so nothing is merged with leftovers from an
        // earlier attempt.
        if (!Newer(version) || Directory.Exists(target)) throw new InvalidDataException("Неверная версия или каталог обновления.");
        Verify(stream);
        // Only the root, dist and dist/assets folders are created, which is why entry names
        // elsewhere are rejected.
        Directory.CreateDirectory(Path.Combine(target, "dist", "assets"));
        // leaveOpen is true, so the caller still owns and disposes the stream.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true)) {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var entry in archive.Entries) {
                var path = entry.FullName;
                // Rejects case-insensitive duplicates, more than 512 entries, names outside the
                // allow-list, and empty or oversized entries. It also rejects a running total of
                // declared sizes above 128 MiB.
                if (!paths.Add(path) || paths.Count > 512 || !(Files.Contains(path) || path == "dist/index.html" || Regex.IsMatch(path, @"\Adist/assets/[a-zA-Z0-9_-][a-zA-Z0-9._-]{0,150}\.[a-zA-Z0-9]{1,10}\z")) || entry.Length < 1 || entry.Length > Limit || (total += entry.Length) > 128 * 1048576L) throw new InvalidDataException("Некорректный состав обновления.");
                using (var input = entry.Open())
                using (var output = new FileStream(Path.Combine(target, path), FileMode.CreateNew, FileAccess.Write)) {
                    var buffer = new byte[65536]; int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                        // Stops as soon as the decompressed data would exceed the entry's declared
                        // length.
                        if (output.Position + count > entry.Length) throw new InvalidDataException("Неверный размер файла.");
                        output.Write(buffer, 0, count);
                    }
                    if (output.Length != entry.Length) throw new InvalidDataException("Неполный файл обновления.");
                }
            }
            if (!Files.All(paths.Contains) || !paths.Contains("dist/index.html") || !paths.Any(x => x.EndsWith(".js")) || System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(target, App)).FileVersion != version + ".0") throw new InvalidDataException("Отсутствуют файлы приложения или не совпадает версия.");
        }
    }
}
}
