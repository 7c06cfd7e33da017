using System.IO;

namespace LocalTool.Tools
{
    public class FileSystem
    {
        /// <summary>
        /// Creates the folder when it does not exist.
        /// </summary>
        public void Pathjudgment(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Deletes the file when it exists.
        /// </summary>
        public void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
