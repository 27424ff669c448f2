// Compat for .NET Framework 4.8 under Mono: the newer BCL members the code calls that net48 lacks and
// no package gives. Each does the real work; cryptography hands on to BouncyCastle.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace RALRANOR.Veresiye
{
    /// <summary>
    /// Sets up visual styles and GDI+ text rendering; WinForms needs this before the first window
    /// is created.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
    }

    internal static class CompatExtensions
    {
        /// <summary>
        /// Values are held per control without keeping the control alive. A box that was never
        /// given a value reads as empty.
        /// </summary>
        static readonly ConditionalWeakTable<Control, string> placeholders = new();
        static readonly ConditionalWeakTable<FolderBrowserDialog, object> titleFlags = new();

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var text) ? text : "";
                // Removes first, because ConditionalWeakTable.Add throws for a key already
                // present; null is stored as empty.
                set { placeholders.Remove(box); placeholders.Add(box, value ?? ""); }
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            // Maps to SelectedPath, the folder the dialog opens at.
            public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
            public bool UseDescriptionForTitle
            {
                get => titleFlags.TryGetValue(dialog, out _);
                // Only presence is stored: setting true adds an entry, and setting false just
                // removes it.
                set { titleFlags.Remove(dialog); if (value) titleFlags.Add(dialog, true); }
            }
        }

        extension(string text)
        {
            // Scans left to right and resumes after each match, so inserted text is never
            // rescanned; a null newValue deletes the matches. With OrdinalIgnoreCase, replacing
            // "x" with "-" in "aXbx" gives "a-b-".
            public string Replace(string oldValue, string? newValue, StringComparison comparison)
            {
                var result = new StringBuilder(); int start = 0, at;
                while ((at = text.IndexOf(oldValue, start, comparison)) >= 0) { result.Append(text, start, at - start).Append(newValue); start = at + oldValue.Length; }
                return result.Append(text, start, text.Length - start).ToString();
            }
        }

        extension(float)
        {
            // False for NaN and for both infinities.
            public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        }

        extension(ArgumentNullException)
        {
            // paramName defaults to the caller's argument expression text, so the exception names
            // the variable that was passed.
            public static void ThrowIfNull(object? argument, [CallerArgumentExpression("argument")] string? paramName = null) { if (argument is null) throw new ArgumentNullException(paramName); }
        }

        extension(Path)
        {
            /// <summary>Rooted at a drive with a separator or a UNC share; on Unix, rooted at "/".</summary>
            public static bool IsPathFullyQualified(string path)
            {
                if (string.IsNullOrEmpty(path)) return false;
                // "/" roots a path only where it is the separator, so on Windows "/tmp" is not
                // fully qualified.
                if (Path.DirectorySeparatorChar == '/' && path[0] == '/') return true;
                // Two leading separators of either kind mark a UNC share.
                if (path.Length >= 2 && (path[0] is '\\' or '/') && (path[1] is '\\' or '/')) return true;
                // Drive-letter form: "C:\x" or "C:/x" counts, while "C:x" does not, as it is
                // relative to that drive's current folder.
                return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] is '\\' or '/');
            }
        }

        extension(Rfc2898DeriveBytes)
        {
            // Encodes the password as UTF-8 before deriving.
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength) =>
                Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, hashAlgorithm, outputLength);
            public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                // Only these four names are accepted; any other hash throws.
                IDigest digest = hashAlgorithm.Name switch { "SHA256" => new Sha256Digest(), "SHA512" => new Sha512Digest(), "SHA384" => new Sha384Digest(), "SHA1" => new Sha1Digest(), _ => throw new CryptographicException("Desteklenmeyen özet algoritması.") };
                var generator = new Pkcs5S2ParametersGenerator(digest);
                generator.Init(password, salt, iterations);
                // The length is requested in bits, so 32 output bytes ask for 256 bits.
                return ((KeyParameter)generator.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
            }
        }

        extension(RSA rsa)
        {
            /// <summary>Reads the first public or private RSA key of a PEM text.</summary>
            public void ImportFromPem(ReadOnlySpan<char> input)
            {
                object? item;
                // Any parse error becomes an ArgumentException that keeps the cause inside.
                try { item = new PemReader(new StringReader(input.ToString())).ReadObject(); }
                catch (Exception ex) { throw new ArgumentException("PEM içinde RSA anahtarı bulunamadı.", nameof(input), ex); }
                // Accepts a private CRT key, the private half of a key pair, or a public key. A
                // null item from text with no PEM object falls to the last arm and throws.
                RSAParameters parameters = item switch
                {
                    RsaPrivateCrtKeyParameters key => DotNetUtilities.ToRSAParameters(key),
                    AsymmetricCipherKeyPair { Private: RsaPrivateCrtKeyParameters key } => DotNetUtilities.ToRSAParameters(key),
                    RsaKeyParameters { IsPrivate: false } key => DotNetUtilities.ToRSAParameters(key),
                    _ => throw new ArgumentException("PEM içinde RSA anahtarı bulunamadı.", nameof(input))
                };
                rsa.ImportParameters(parameters);
            }

            // bytesRead is always the full input length, because the whole span is handed to the
            // parser.
            public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
            {
                AsymmetricKeyParameter key;
                try { key = PublicKeyFactory.CreateKey(source.ToArray()); }
                catch (Exception ex) { throw new CryptographicException("Açık anahtar okunamadı.", ex); }
                // A valid key of another type, such as EC, is refused.
                if (key is not RsaKeyParameters rsaKey) throw new CryptographicException("Açık anahtar RSA değil.");
                rsa.ImportParameters(DotNetUtilities.ToRSAParameters(rsaKey));
                bytesRead = source.Length;
            }

            /// <summary>VerifyData with SHA-256 and RSASignaturePadding.Pss (salt as long as the hash), which Mono's RSA lacks; a signature out of range is false, as there.</summary>
            public bool VerifyDataPss(byte[] data, byte[] signature)
            {
                // Only the public part is needed to verify.
                var key = rsa.ExportParameters(false);
                // A signature must be exactly the modulus length in bytes, for example 256 bytes
                // for a 2048-bit key; anything else returns false before any work.
                if (signature.Length != key.Modulus!.Length) return false;
                // The salt length of 32 equals the SHA-256 output size.
                var signer = new Org.BouncyCastle.Crypto.Signers.PssSigner(new RsaEngine(), new Sha256Digest(), 32);
                signer.Init(false, new RsaKeyParameters(false, new Org.BouncyCastle.Math.BigInteger(1, key.Modulus), new Org.BouncyCastle.Math.BigInteger(1, key.Exponent)));
                signer.BlockUpdate(data, 0, data.Length);
                // A signature the engine cannot process returns false instead of throwing.
                try { return signer.VerifySignature(signature); } catch (DataLengthException) { return false; }
            }
        }
    }

    /// <summary>Dates without a time; JSON reads and writes them as "yyyy-MM-dd".</summary>
    [JsonConverter(typeof(DateOnlyJsonConverter))]
    public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IFormattable
    {
        /// <summary>
        /// Always held at midnight; the private constructor strips the time.
        /// </summary>
        readonly DateTime date;
        public DateOnly(int year, int month, int day) => date = new DateTime(year, month, day);
        DateOnly(DateTime value) => date = value.Date;
        public int Year => date.Year;
        public int Month => date.Month;
        public int Day => date.Day;
        /// <summary>
        /// Whole days since the start of DateTime's range, taken from the tick count.
        /// </summary>
        public int DayNumber => (int)(date.Ticks / TimeSpan.TicksPerDay);
        public static DateOnly FromDateTime(DateTime value) => new(value);
        public DateOnly AddDays(int days) => new(date.AddDays(days));
        /// <summary>
        /// Unlike TryParseExact, this drops a parsed time of day rather than rejecting it.
        /// </summary>
        public static DateOnly ParseExact(string s, string format, IFormatProvider? provider, DateTimeStyles style) => new(DateTime.ParseExact(s, format, provider, style));
        public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
        {
            // Fails for input that parses with a time of day other than midnight.
            bool ok = DateTime.TryParseExact(s, format, provider, style, out var value) && value.TimeOfDay == TimeSpan.Zero;
            result = ok ? new DateOnly(value) : default;
            return ok;
        }
        public int CompareTo(DateOnly other) => date.CompareTo(other.date);
        public bool Equals(DateOnly other) => date == other.date;
        public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
        public override int GetHashCode() => date.GetHashCode();
        /// <summary>
        /// Uses the short date pattern of the current culture.
        /// </summary>
        public override string ToString() => date.ToString("d", CultureInfo.CurrentCulture);
        /// <summary>
        /// An empty or null format falls back to the short date pattern.
        /// </summary>
        public string ToString(string? format, IFormatProvider? provider = null) => date.ToString(string.IsNullOrEmpty(format) ? "d" : format, provider);
        public static bool operator ==(DateOnly a, DateOnly b) => a.date == b.date;
        public static bool operator !=(DateOnly a, DateOnly b) => a.date != b.date;
        public static bool operator <(DateOnly a, DateOnly b) => a.date < b.date;
        public static bool operator >(DateOnly a, DateOnly b) => a.date > b.date;
        public static bool operator <=(DateOnly a, DateOnly b) => a.date <= b.date;
        public static bool operator >=(DateOnly a, DateOnly b) => a.date >= b.date;
    }

    sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
    {
        /// <summary>
        /// Only the exact invariant year-month-day form is accepted. Anything else, including a
        /// JSON null, throws JsonException.
        /// </summary>
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            DateOnly.TryParseExact(reader.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : throw new JsonException("Tarih yyyy-MM-dd biçiminde olmalı.");
        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>AES-GCM as net48 lacks it: BouncyCastle's GCM over AES, with the tag kept apart.</summary>
    public sealed class AesGcm : IDisposable
    {
        readonly byte[] key;
        readonly int tagSize;
        /// <summary>
        /// Copies the key, so Dispose clears its own copy without touching the caller's array; the
        /// tag size is given in bytes.
        /// </summary>
        public AesGcm(byte[] key, int tagSizeInBytes) { this.key = (byte[])key.Clone(); tagSize = tagSizeInBytes; }
        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
        {
            var cipher = Create(true, nonce, associatedData);
            // BouncyCastle writes the ciphertext followed by the tag into one buffer, which is
            // then split into the two output spans.
            var output = new byte[cipher.GetOutputSize(plaintext.Length)];
            int written = cipher.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, output, 0);
            cipher.DoFinal(output, written);
            output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            output.AsSpan(plaintext.Length, tagSize).CopyTo(tag);
        }
        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
        {
            var cipher = Create(false, nonce, associatedData);
            // Appends the tag after the ciphertext, the layout the GCM engine expects when
            // decrypting.
            var input = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(input); tag.CopyTo(input.AsSpan(ciphertext.Length));
            var output = new byte[cipher.GetOutputSize(input.Length)];
            // DoFinal checks the tag. A mismatch becomes a CryptographicException, and nothing is
            // copied to plaintext.
            try { int written = cipher.ProcessBytes(input, 0, input.Length, output, 0); cipher.DoFinal(output, written); }
            catch (InvalidCipherTextException ex) { throw new CryptographicException("Kimlik doğrulama etiketi eşleşmedi.", ex); }
            output.AsSpan(0, ciphertext.Length).CopyTo(plaintext);
        }
        GcmBlockCipher Create(bool encrypt, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associatedData)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            // Builds a new cipher for every call; the tag size is passed in bits, so 16 bytes
            // become 128.
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
            return cipher;
        }
        /// <summary>
        /// Zeroes this object's copy of the key.
        /// </summary>
        public void Dispose() => Array.Clear(key, 0, key.Length);
    }
}
