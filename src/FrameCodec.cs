/// <summary>
/// The frames of the virtual-LAN session. Every frame starts with a 12-byte header; numbers are
/// big-endian.
/// </summary>
internal static class FrameCodec
{
	public struct PacketHeader
	{
		public ushort SessionId;
	}

	public static PacketHeader ParseHeader(byte[] frame)
	{
		return new PacketHeader { SessionId = ReadUInt16(frame, 2) };
	}

	public static ushort ReadUInt16(byte[] data, int offset)
	{
		return (ushort)(data[offset] << 8 | data[offset + 1]);
	}

	public static uint ReadUInt32(byte[] data, int offset)
	{
		return (uint)ReadUInt16(data, offset) << 16 | ReadUInt16(data, offset + 2);
	}

	public static ulong ReadUInt64(byte[] data, int offset)
	{
		return (ulong)ReadUInt32(data, offset) << 32 | ReadUInt32(data, offset + 4);
	}

	public static void WriteUInt16(byte[] data, int offset, ushort value)
	{
		data[offset] = (byte)(value >> 8);
		data[offset + 1] = (byte)value;
	}

	public static void WriteUInt32(byte[] data, int offset, uint value)
	{
		WriteUInt16(data, offset, (ushort)(value >> 16));
		WriteUInt16(data, offset + 2, (ushort)value);
	}
}
