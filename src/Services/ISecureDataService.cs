/*
 * Contract for writing a string to a file encrypted and reading it back.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenneNo.Services
{
    internal interface ISecureDataService
    {
        void EncryptStringToFile(string path, string data);
        string? DecryptStringFromFile(string path);
    }
}
