// Stand-in for Unity.Netcode's serialization interfaces: BufferSerializer hands each value to its reader or writer.
namespace Unity.Netcode
{
	public interface IReaderWriter
	{
		bool IsReader { get; }

		void SerializeValue<T>(ref T value) where T : unmanaged;
	}

	public interface INetworkSerializable
	{
		void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
	}

	public ref struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
	{
		readonly TReaderWriter _implementation;

		public BufferSerializer(TReaderWriter implementation)
		{
			_implementation = implementation;
		}

		public bool IsReader => _implementation.IsReader;

		/// <summary>
		/// Only unmanaged values pass here; Unity Netcode also takes strings, arrays and
		/// INetworkSerializable.
		/// </summary>
		public void SerializeValue<T>(ref T value) where T : unmanaged => _implementation.SerializeValue(ref value);
	}
}
