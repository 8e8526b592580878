// Stand-in for Windows DPAPI (ProtectedData and DataProtectionScope of System.Security.Cryptography).
// It hands on to ASP.NET Core Data Protection with its keys under the user's profile
// (LocalApplicationData/ProtectedData/keys), so protected data is really encrypted and can be read
// back after a restart. The scope and the entropy are part of the protector's purpose.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private static readonly Lazy<IDataProtectionProvider> Provider = new(() => DataProtectionProvider.Create(
        new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProtectedData", "keys")),
        // A fixed application name keeps the keys usable wherever the program is started from.
        builder => builder.SetApplicationName("ProtectedData")));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy, scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy, scope).Unprotect(encryptedData);

    private static IDataProtector Protector(byte[]? optionalEntropy, DataProtectionScope scope) =>
        Provider.Value.CreateProtector("ProtectedData", scope.ToString(), Convert.ToBase64String(optionalEntropy ?? []));
}
