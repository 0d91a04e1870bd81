using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The frames of the virtual-LAN session. Every frame starts with a 12-byte header; numbers are
/// big-endian:
/// byte 0 version (high four bits, 1) and type (low four bits), byte 1 flags (1 control, 16 data),
/// bytes 2-3 the sender's session id, bytes 4-7 the sequence, bytes 8-11 the tag: the low 32 bits
/// of SipHash-2-4 under the frame key over the whole frame with the tag bytes zeroed. A control
/// frame's command is byte 12.
/// </summary>
internal static class FrameCodec
{
	public const int HeaderSize = 12;

	/// <summary>The largest data payload: a frame must fit the 1400-byte receive buffers.</summary>
	public const int MaxPayload = 1388;

	private const byte FlagControl = 1;
	private const byte FlagData = 16;

	public struct PacketHeader
	{
		public byte Version;

		public byte Type;

		public byte Flags;

		/// <summary>The 16-bit field after the flags, which carries the sender's session id.</summary>
		public ushort Length;

		public uint Sequence;

		public ushort SessionId;
	}

	/// <summary>The room server's setup reply: the session id it gives, the address, prefix length (Channel), MTU (Port), MAC and session key (Token).</summary>
	public struct ParsedPacket
	{
		public ushort SourceId;

		public uint Sequence;

		public byte[] Ipv4;

		public byte Channel;

		public ushort Port;

		public byte[] MacAddress;

		public byte[] Token;
	}

	public static PacketHeader ParseHeader(byte[] frame)
	{
		ushort session = ReadUInt16(frame, 2);
		return new PacketHeader
		{
			Version = (byte)(frame[0] >> 4),
			Type = (byte)(frame[0] & 15),
			Flags = frame[1],
			Length = session,
			Sequence = ReadUInt32(frame, 4),
			SessionId = session
		};
	}

	private static byte[] Frame(byte[] key, byte flags, ushort sessionId, uint sequence, byte[] body, int bodyLength)
	{
		byte[] frame = new byte[HeaderSize + bodyLength];
		frame[0] = 1 << 4;
		frame[1] = flags;
		WriteUInt16(frame, 2, sessionId);
		WriteUInt32(frame, 4, sequence);
		Buffer.BlockCopy(body, 0, frame, HeaderSize, bodyLength);
		WriteUInt32(frame, 8, Tag(key, frame, frame.Length));
		return frame;
	}

	private static uint Tag(byte[] key, byte[] frame, int length)
	{
		byte[] copy = new byte[length];
		Buffer.BlockCopy(frame, 0, copy, 0, length);
		copy[8] = copy[9] = copy[10] = copy[11] = 0;
		return (uint)HashEngine.SipHash24(key, copy, 0, length);
	}

	public static bool VerifyFrame(byte[] key, byte[] frame, int length)
	{
		return key != null && length >= HeaderSize && frame[0] >> 4 == 1 && ReadUInt32(frame, 8) == Tag(key, frame, length);
	}

	/// <summary>Command 1, the join request: room, time (ms since 1970), attempt value, machine, device and MAC.</summary>
	public static byte[] BuildSessionFrame(byte[] key, uint sequence, ulong roomId, ulong timestamp, uint attempt, ulong machineId, ulong deviceId, byte[] mac)
	{
		byte[] body = new byte[43];
		body[0] = 1;
		WriteUInt64(body, 1, roomId);
		WriteUInt64(body, 9, timestamp);
		WriteUInt32(body, 17, attempt);
		WriteUInt64(body, 21, machineId);
		WriteUInt64(body, 29, deviceId);
		Buffer.BlockCopy(mac, 0, body, 37, 6);
		return Frame(key, FlagControl, 0, sequence, body, body.Length);
	}

	/// <summary>Command 2, the setup reply, as the room server sends it (without a session key).</summary>
	public static byte[] BuildConnectFrame(byte[] key, ushort sourceId, uint sequence, uint attempt, ulong timestamp, byte[] ipv4, byte[] mac, byte prefixLength, ushort mtu)
	{
		byte[] body = new byte[26];
		body[0] = 2;
		WriteUInt32(body, 1, attempt);
		WriteUInt64(body, 5, timestamp);
		Buffer.BlockCopy(ipv4, 0, body, 13, 4);
		Buffer.BlockCopy(mac, 0, body, 17, 6);
		body[23] = prefixLength;
		WriteUInt16(body, 24, mtu);
		return Frame(key, FlagControl, sourceId, sequence, body, body.Length);
	}

	/// <summary>Reads a setup reply; a session key follows the MTU when the server gives one.</summary>
	public static ParsedPacket ParseDetailedPacket(byte[] frame, int length = -1)
	{
		if (length < 0) length = frame.Length;
		ParsedPacket packet = new ParsedPacket
		{
			SourceId = ReadUInt16(frame, 2),
			Sequence = ReadUInt32(frame, 13),
			Ipv4 = Slice(frame, 25, 4),
			MacAddress = Slice(frame, 29, 6),
			Channel = frame[35],
			Port = ReadUInt16(frame, 36)
		};
		if (length >= 54)
		{
			packet.Token = Slice(frame, 38, 16);
		}
		return packet;
	}

	public static byte[] BuildDataFrame(byte[] key, ushort sessionId, uint sequence, byte[] payload, int length)
	{
		if (length > MaxPayload)
		{
			throw new ArgumentException("A data payload holds at most " + MaxPayload + " bytes.", nameof(length));
		}
		return Frame(key, FlagData, sessionId, sequence, payload, length);
	}

	/// <summary>Command 3: the session ends.</summary>
	public static byte[] BuildProbeFrame(byte[] key, ushort sessionId, uint sequence)
	{
		return Frame(key, FlagControl, sessionId, sequence, new byte[] { 3 }, 1);
	}

	/// <summary>Command 4: keeps the session alive at the server.</summary>
	public static byte[] BuildHeartbeatFrame(byte[] key, ushort sessionId, uint sequence)
	{
		return Frame(key, FlagControl, sessionId, sequence, new byte[] { 4 }, 1);
	}

	/// <summary>Command 6: turns relaying through the server on or off for a room.</summary>
	public static byte[] BuildFlagFrame(byte[] key, ushort sessionId, uint sequence, ulong roomId, bool relay)
	{
		byte[] body = new byte[10];
		body[0] = 6;
		WriteUInt64(body, 1, roomId);
		body[9] = relay ? (byte)1 : (byte)0;
		return Frame(key, FlagControl, sessionId, sequence, body, body.Length);
	}

	/// <summary>Command 7: asks the server to time a room.</summary>
	public static byte[] BuildRequestFrame(byte[] key, ushort sessionId, uint sequence, ulong roomId)
	{
		byte[] body = new byte[9];
		body[0] = 7;
		WriteUInt64(body, 1, roomId);
		return Frame(key, FlagControl, sessionId, sequence, body, body.Length);
	}

	/// <summary>A control frame whose body (command first) the caller made, for a peer.</summary>
	public static byte[] BuildRawFrame(byte[] key, ushort sessionId, uint sequence, byte[] body)
	{
		return Frame(key, FlagControl, sessionId, sequence, body, body.Length);
	}

	/// <summary>Command 17: the room's devices, each session id, MAC, IPv4, port and name.</summary>
	public static List<RelayPeers.RelayPeer> ParseDeviceList(byte[] frame, int length)
	{
		List<RelayPeers.RelayPeer> peers = new List<RelayPeers.RelayPeer>();
		int position = HeaderSize + 2;
		for (int i = 0; i < frame[HeaderSize + 1] && position + 15 <= length; i++)
		{
			int nameLength = frame[position + 14];
			if (position + 15 + nameLength > length) break;
			peers.Add(new RelayPeers.RelayPeer
			{
				SessionId = ReadUInt16(frame, position),
				MacAddress = Slice(frame, position + 2, 6),
				EndPoint = new System.Net.IPAddress(Slice(frame, position + 8, 4)) + ":" + ReadUInt16(frame, position + 12),
				Name = Encoding.UTF8.GetString(frame, position + 15, nameLength)
			});
			position += 15 + nameLength;
		}
		return peers;
	}

	/// <summary>Command 32 from the server: a room id and the name of who asks.</summary>
	public static bool TryParseTextMessage(byte[] frame, int length, out ulong roomId, out string name)
	{
		roomId = 0;
		name = null;
		if (length < HeaderSize + 10 || HeaderSize + 10 + frame[HeaderSize + 9] > length) return false;
		roomId = ReadUInt64(frame, HeaderSize + 1);
		name = Encoding.UTF8.GetString(frame, HeaderSize + 10, frame[HeaderSize + 9]);
		return true;
	}

	public static string DescribeStatusCode(byte code)
	{
		return "Refused by the room server (code " + code + ")";
	}

	/// <summary>A room code is "room id.secret", the id a decimal number.</summary>
	public static bool ParseDottedName(string code, out ulong roomId, out string secret, out string error)
	{
		roomId = 0;
		secret = null;
		error = null;
		int dot = code == null ? -1 : code.IndexOf('.');
		if (dot <= 0 || dot == code.Length - 1 || !ulong.TryParse(code.Substring(0, dot), out roomId))
		{
			error = "A room code is the room number, a dot and the room's secret.";
			return false;
		}
		secret = code.Substring(dot + 1);
		return true;
	}

	/// <summary>The 16-byte key of a secret: the first half of its SHA-256.</summary>
	public static byte[] HashToBytes16(string secret)
	{
		using (SHA256 sha = SHA256.Create())
		{
			return Slice(sha.ComputeHash(Encoding.UTF8.GetBytes(secret ?? string.Empty)), 0, 16);
		}
	}

	/// <summary>The 16-byte key of a secret bound to an id: SHA-256 of the secret and the id's 8 bytes, first half.</summary>
	public static byte[] HashToId(string secret, ulong id)
	{
		byte[] text = Encoding.UTF8.GetBytes(secret ?? string.Empty);
		byte[] data = new byte[text.Length + 8];
		Buffer.BlockCopy(text, 0, data, 0, text.Length);
		WriteUInt64(data, text.Length, id);
		using (SHA256 sha = SHA256.Create())
		{
			return Slice(sha.ComputeHash(data), 0, 16);
		}
	}

	public static string ToHexString(byte[] data)
	{
		return data == null ? string.Empty : BitConverter.ToString(data).Replace("-", string.Empty).ToLowerInvariant();
	}

	public static string ToColonHexString(byte[] data)
	{
		return data == null ? string.Empty : BitConverter.ToString(data).Replace('-', ':').ToLowerInvariant();
	}

	private static byte[] Slice(byte[] data, int offset, int length)
	{
		byte[] result = new byte[length];
		Buffer.BlockCopy(data, offset, result, 0, length);
		return result;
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

	public static void WriteUInt64(byte[] data, int offset, ulong value)
	{
		WriteUInt32(data, offset, (uint)(value >> 32));
		WriteUInt32(data, offset + 4, (uint)value);
	}
}

/// <summary>SipHash-2-4 (Aumasson and Bernstein): a keyed 64-bit hash under a 16-byte key.</summary>
internal static class HashEngine
{
	public static ulong SipHash24(byte[] key, byte[] data, int offset, int length)
	{
		ulong k0 = BitConverter.ToUInt64(key, 0);
		ulong k1 = BitConverter.ToUInt64(key, 8);
		ulong v0 = k0 ^ 0x736f6d6570736575UL;
		ulong v1 = k1 ^ 0x646f72616e646f6dUL;
		ulong v2 = k0 ^ 0x6c7967656e657261UL;
		ulong v3 = k1 ^ 0x7465646279746573UL;
		int end = offset + length - length % 8;
		for (int i = offset; i < end; i += 8)
		{
			ulong m = BitConverter.ToUInt64(data, i);
			v3 ^= m;
			Round(ref v0, ref v1, ref v2, ref v3);
			Round(ref v0, ref v1, ref v2, ref v3);
			v0 ^= m;
		}
		ulong last = (ulong)length << 56;
		for (int i = 0; i < length % 8; i++)
		{
			last |= (ulong)data[end + i] << (8 * i);
		}
		v3 ^= last;
		Round(ref v0, ref v1, ref v2, ref v3);
		Round(ref v0, ref v1, ref v2, ref v3);
		v0 ^= last;
		v2 ^= 0xff;
		for (int i = 0; i < 4; i++)
		{
			Round(ref v0, ref v1, ref v2, ref v3);
		}
		return v0 ^ v1 ^ v2 ^ v3;
	}

	private static ulong Rotate(ulong value, int bits)
	{
		return value << bits | value >> (64 - bits);
	}

	private static void Round(ref ulong v0, ref ulong v1, ref ulong v2, ref ulong v3)
	{
		v0 += v1; v1 = Rotate(v1, 13); v1 ^= v0; v0 = Rotate(v0, 32);
		v2 += v3; v3 = Rotate(v3, 16); v3 ^= v2;
		v0 += v3; v3 = Rotate(v3, 21); v3 ^= v0;
		v2 += v1; v1 = Rotate(v1, 17); v1 ^= v2; v2 = Rotate(v2, 32);
	}
}
