/*
 * Stand-in for the file picker plugin: the "picker" asks the console for a file path, and an empty
 * answer means the user cancelled.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public FileData(string filePath) { FilePath = filePath; }
        public string FilePath { get; }
        public string FileName => Path.GetFileName(FilePath);
        public Stream GetStream() => File.OpenRead(FilePath);
    }
}

namespace Plugin.FilePicker
{
    using Plugin.FilePicker.Abstractions;

    public class FilePickerImplementation
    {
        public Task<FileData> PickFile()
        {
            Console.WriteLine("[file picker] Path of the file to open (empty = cancel):");
            var path = Console.ReadLine()?.Trim();
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : new FileData(path));
        }
    }

    public static class CrossFilePicker
    {
        public static FilePickerImplementation Current { get; } = new FilePickerImplementation();
    }
}
