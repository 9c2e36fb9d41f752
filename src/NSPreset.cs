using System.IO;

namespace NahimicSettingsWPFControls
{
    /// <summary>
    /// A preset file; its name is the file's name without ".nsx".
    /// </summary>
    public class NSPreset
    {
        public NSPreset(string fileName)
        {
            FileName = fileName;
            Name = Path.GetFileNameWithoutExtension(fileName);
        }

        public string FileName { get; private set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }

        /// <summary>
        /// Renames the file on disk to Name + ".nsx" in its own folder.
        /// </summary>
        public void RenameFile()
        {
            string newFileName = Path.Combine(Path.GetDirectoryName(FileName), Name + ".nsx");
            File.Move(FileName, newFileName);
            FileName = newFileName;
        }
    }
}
