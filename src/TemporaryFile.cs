/*
 * Creates an empty file that is deleted when the object is disposed or finalized, and hands out
 * streams on it through Open.
 */
using System.IO;

namespace Intel.DAL.Common.Utils
{
    public class TemporaryFile : System.IDisposable
    {
        public TemporaryFile()
        {
            // GetTempFileName itself creates an empty file in the user's temp folder, so both
            // constructors start with an existing file.
            string tempName = Path.GetTempFileName();
            Info = new FileInfo(tempName);
        }

        /// <summary>
        /// Makes an empty file with a random name in the given folder.
        /// </summary>
        public TemporaryFile(string folder)
        {
            Info = new FileInfo(Path.Combine(folder, Path.GetRandomFileName()));
            // Create returns an open stream, and disposing it at once leaves the empty file
            // without holding a handle.
            Info.Create().Dispose();
        }
        ~TemporaryFile()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            System.GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// Both Dispose and the finalizer come here, and the flag is not read, so either path
        /// deletes the file.
        /// </summary>
        public void Dispose(bool dispose)
        {
            if (Info.Exists)
            {
                Info.Delete();
            }
        }


        public FileStream Open(FileAccess access)
        {
            // OpenOrCreate makes the file again if it was deleted in the meantime.
            return Info.Open(FileMode.OpenOrCreate, access);
        }


        public FileInfo Info { get; private set; }
    }
}
