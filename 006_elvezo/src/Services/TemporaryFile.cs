/*
 * Creates an empty file with a random name and a .wav extension, in the system temp folder or a
 * given directory, and deletes it on Dispose or, failing that, in the finalizer, unless canDeleted
 * is set to false first.
 */
using System;
using System.IO;

namespace elvezo.Services
{
    internal class TemporaryFile : IDisposable
    {
        public string FilePath { get; private set; } = null!;
        public bool canDeleted { get; set; } = true;

        public TemporaryFile() : this(Path.GetTempPath())
        {
            canDeleted = true;
        }

        public TemporaryFile(string directory)
        {
            canDeleted = true;
            Create(Path.Combine(directory, Path.ChangeExtension(Path.GetRandomFileName(), "wav")));
        }

        ~TemporaryFile()
        {
            if (canDeleted)
            {
                Delete();
            }
        }

        public void Dispose()
        {
            if (canDeleted)
            {
                Delete();
            }
            // Suppressing finalization after Dispose stops the finalizer from deleting the file a
            // second time.
            GC.SuppressFinalize(this);
        }

        private void Create(string path)
        {
            FilePath = path;
            using (File.Create(FilePath)) { }
        }

        private void Delete()
        {
            File.Delete(FilePath);
            FilePath = null!;
        }
    }
}
