using System.Configuration;
using System.IO;

namespace ProviderManager
{
    /// <summary>
    /// Where the provisioners keep their blob files.
    /// </summary>
    internal static class ModuleConstants
    {
        /// <summary>
        /// From the BlobDirectory setting, ending with a directory separator because the file
        /// names are appended to it.
        /// </summary>
        public static readonly string BlobDirectory =
            Path.GetFullPath(ConfigurationManager.AppSettings["BlobDirectory"]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        public const string AppletBlobFileName = "AppletProvider.blob";
        public const string SgxBlobFileName = "SgxProvider.blob";
    }
}
