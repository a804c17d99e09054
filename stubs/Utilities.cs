// Stands in for the path helper library the code names "Utilities": absolute paths over System.IO.
using System.IO;

namespace Utilities
{
    public class DirectoryPathAbsolute
    {
        public DirectoryPathAbsolute(string path)
        {
            DirectoryInfo = new DirectoryInfo(path);
        }

        public DirectoryInfo DirectoryInfo { get; }

        public bool Exists => DirectoryInfo.Exists;
    }

    public class FilePathAbsolute
    {
        public FilePathAbsolute(string path)
        {
            FileInfo = new FileInfo(path);
        }

        public FileInfo FileInfo { get; }

        public bool Exists => FileInfo.Exists;

        /// <summary>
        /// The extension with its dot, such as ".xml".
        /// </summary>
        public string FileExtension => FileInfo.Extension;
    }
}
