/*
 * Stores strings in files encrypted with Windows DPAPI under the current user's scope, so only the
 * same user account can decrypt them. Strings pass through a big-endian UTF-16 encoding, the
 * encrypt and decrypt helpers check their arguments, and then they do the file I/O. Errors from
 * DPAPI or the file system are logged, not thrown: encryption fails silently and decryption
 * returns an empty buffer.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenneNo.Services;

internal class ProtectedDataService : ISecureDataService
{
    private UnicodeEncoding _unicodeEncoding;

    private byte[] Entropy => [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,];

    public ProtectedDataService()
    {
        // Big-endian UTF-16 that throws on invalid data. GetBytes adds no byte order mark, so the
        // bytes written decode back through GetString unchanged.
        _unicodeEncoding = new UnicodeEncoding(true, true, true);
    }
    
    public void EncryptStringToFile(string path, string data)
    {
        // An empty string encodes to zero bytes, which EncryptDataToFile rejects with an
        // ArgumentException.
        EncryptDataToFile(_unicodeEncoding.GetBytes(data), Entropy, DataProtectionScope.CurrentUser, path);
    }

    public string DecryptStringFromFile(string path)
    {
        byte[] data = DecryptDataFromFile(Entropy, DataProtectionScope.CurrentUser, path);
        // Because empty data can never be written, an empty result here comes from a failed
        // decrypt.
        return _unicodeEncoding.GetString(data);
    }
    
    private static byte[] CreateRandomEntropy()
    {
        // Create a byte array to hold the random value.
        byte[] entropy = new byte[16];
        using RandomNumberGenerator rng = RandomNumberGenerator.Create();
        // Fill the array with a random value.
        rng.GetBytes(entropy);
        return entropy;
    }

    private static void EncryptDataToFile(byte[] data, byte[] entropy, DataProtectionScope scope, string path)
    {
        // These checks throw to the caller, unlike failures inside the try below, which are only
        // logged.
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (data.Length == 0)
        {
            throw new ArgumentException("The buffer length was 0.", nameof(data));
        }

        if (entropy == null)
        {
            throw new ArgumentNullException(nameof(entropy));
        }

        if (entropy.Length == 0)
        {
            throw new ArgumentException("The entropy length was 0.", nameof(entropy));
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentNullException(nameof(path));
        }

        try
        {
            // File.WriteAllBytes replaces any existing file at the path.
            byte[] encryptedData = ProtectedData.Protect(data, entropy, scope);
            File.WriteAllBytes(path, encryptedData);
        }
        catch (Exception ex)
        {
            // The caller is not told about a failure here, so the file may be missing or still
            // hold older content.
            PathHelper.Log($"Exception occurred in {nameof(ProtectedDataService)} while encrypting data: {ex}");
        }
    }

    /// <summary>
    /// Read encrypted data from a file. Provides DPAPI defaults and logs failures.
    /// </summary>
    /// <param name="entropy">Entropy used for production of the encrypted data</param>
    /// <param name="scope">Scope of the DPAPI</param>
    /// <param name="path">Path to the file</param>
    /// <returns>Unencrypted buffer of the file.</returns>
    /// <exception cref="ArgumentNullException">path is null or whitespace</exception>
    /// <exception cref="ArgumentException">path doesn't point to an existing file</exception>
    private static byte[] DecryptDataFromFile(byte[] entropy, DataProtectionScope scope, string path)
    {
        if (entropy == null)
        {
            throw new ArgumentNullException(nameof(entropy));
        }

        if (entropy.Length == 0)
        {
            throw new ArgumentException("The entropy length was 0.", nameof(entropy));
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentNullException(nameof(path));
        }

        // A missing file throws instead of returning an empty buffer, so callers can tell "never
        // saved" from "could not decrypt".
        if (!File.Exists(path))
        {
            throw new ArgumentException($"The provided path '{path}' does not exist!");
        }

        try
        {
            byte[] encryptedData = File.ReadAllBytes(path);
            // Unprotect needs the same entropy and scope used when the data was protected, and the
            // same user account for CurrentUser scope.
            return ProtectedData.Unprotect(encryptedData, entropy, scope);
        }
        catch (Exception ex)
        {
            PathHelper.Log($"Exception occurred in {nameof(ProtectedDataService)} while decrypting data: {ex}");
            // An unreadable, corrupt or foreign file yields an empty buffer instead of an
            // exception.
            return Array.Empty<byte>();
        }
    }
}
