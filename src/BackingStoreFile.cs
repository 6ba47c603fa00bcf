using System.IO;

namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// A file of its own in the backing store folder (null: the system temp folder) that spilled
    /// pages are appended to and read back from. The file is deleted once nothing refers to it.
    /// </summary>
    internal class BackingStoreFile
    {
        private readonly TemporaryFile _file;

        public BackingStoreFile(string folder)
        {
            _file = new TemporaryFile(folder ?? Path.GetTempPath());
        }

        public string FilePath
        {
            get { return _file.Info.FullName; }
        }

        public void Write(byte[] bytes)
        {
            using (FileStream stream = _file.Open(FileAccess.Write))
            {
                stream.Seek(0, SeekOrigin.End);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public byte[] Read(long byteOffset, int count)
        {
            byte[] bytes = new byte[count];
            using (FileStream stream = _file.Open(FileAccess.Read))
            {
                stream.Position = byteOffset;
                stream.Read(bytes, 0, count);
            }
            return bytes;
        }
    }
}
