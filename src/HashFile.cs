/*
 * Manifest entry pairing a path relative to the launcher folder with its uppercase hex SHA-256.
 */
using System.Security.Cryptography;
using System.IO;

namespace SPGameLauncher
{
    public class HashFile
    {
        public string File;
        public string Hash;
    }
}
