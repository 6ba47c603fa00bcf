namespace Intel.DAL.Common.Utils
{
	/// <summary>
	/// This class is used for unsafe casting between byte[] and uint[] containers
	///  where no copy of underlying data should be done
	/// </summary>
	internal class MutateBuffer
	{
        BufferCastUnion _data;

		public MutateBuffer(byte[] buffer) {
			_data.byteBuffer = buffer;
			_data.bufferSize = buffer.Length;
		}

		public MutateBuffer(byte[] buffer, int sizeInBytes) {
			_data.byteBuffer = buffer;
			_data.bufferSize = sizeInBytes;
		}

		/// <summary>
		/// The byte size defaults to 4 bytes per uint, for example 8 elements give 32.
		/// </summary>
		public MutateBuffer(uint[] buffer) {
			_data.uintBuffer = buffer;
			_data.bufferSize = buffer.Length * 4;
		}

		public MutateBuffer(uint[] buffer, int sizeInBytes) {
			_data.uintBuffer = buffer;
			_data.bufferSize = sizeInBytes;
		}

		public int BufferByteSize
		{
			get { return _data.bufferSize;}
		}

		public byte[] ByteBuffer
		{
			get { return _data.byteBuffer; }
		}

		public uint[] UintBuffer
		{
			get { return _data.uintBuffer; }
		}
	}
}
