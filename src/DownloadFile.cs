/*
 * Holds one pending download: source address, full local target path and expected hash.
 */
namespace SPGameLauncher
{
    public class DownloadFile
    {
        public string Url;
        public string Path;
        public string Hash;
    }
}
