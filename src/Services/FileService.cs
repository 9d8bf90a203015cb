using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace DoppelHunter.Services
{
    public static class FileService
    {
        public static void DeleteToRecycleBin(string path) =>
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);

        /// <summary>
        /// Moves the file into destFolder under its own name, or under "name (1).ext", "name (2).ext"
        /// and so on when that name is taken, so nothing is overwritten. An empty or missing folder
        /// throws.
        /// </summary>
        public static void MoveWithUniqueName(string path, string destFolder)
        {
            string folder = Path.GetFullPath(destFolder);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            string dest = Path.Combine(folder, name + ext);
            for (int i = 1; File.Exists(dest); i++) dest = Path.Combine(folder, $"{name} ({i}){ext}");
            File.Move(path, dest);
        }
    }
}
