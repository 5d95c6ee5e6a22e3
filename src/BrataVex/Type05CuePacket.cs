using Unity.Netcode;

namespace BrataVex;

/// <summary>
/// One cue as the host sends it. Only the first Count entries of Leaves travel; a reader gets
/// an array of exactly Count.
/// </summary>
internal struct Type05CuePacket : INetworkSerializable
{
	public ulong EventId;
	public ushort Cue;
	public ushort Seed;
	public double StartedAt;
	public float Volume;
	public float Pitch;
	public byte Group;
	public byte Side;
	public byte Count;
	public Type05CueLeafChoice[] Leaves;

	public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
	{
		serializer.SerializeValue(ref EventId);
		serializer.SerializeValue(ref Cue);
		serializer.SerializeValue(ref Seed);
		serializer.SerializeValue(ref StartedAt);
		serializer.SerializeValue(ref Volume);
		serializer.SerializeValue(ref Pitch);
		serializer.SerializeValue(ref Group);
		serializer.SerializeValue(ref Side);
		serializer.SerializeValue(ref Count);
		if (serializer.IsReader)
		{
			Leaves = new Type05CueLeafChoice[Count];
		}
		for (int i = 0; i < Count; i++)
		{
			serializer.SerializeValue(ref Leaves[i].Path);
			serializer.SerializeValue(ref Leaves[i].File);
			serializer.SerializeValue(ref Leaves[i].Delay);
			serializer.SerializeValue(ref Leaves[i].Volume);
			serializer.SerializeValue(ref Leaves[i].Pitch);
		}
	}
}
