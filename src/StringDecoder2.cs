/*
 * Turns integer ids into strings read from an embedded resource stream and caches each result. The
 * static constructor and the first ResolveStringCore miss inspect the call stack to set flags,
 * state and seed. That first miss then opens the resource, reads a key header, and derives
 * streamKey from seed, IntegrityCheck.ComputeChecksum and an arithmetic loop. Each lookup maps id
 * and key to a stream position, reads the entry's key and header, unscrambles the payload, may XOR
 * it with the assembly's public key token and decompress it, and then builds the string. When
 * state does not match the expected values, the result is a formatted number or a fixed short
 * string instead of decoded text.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
internal static partial class StringDecoder2
{
	/// <summary>
	/// Non-null while the resource stream is open. It is created under the cache lock by the first
	/// miss and closed once the cache reaches a set count; a later miss then runs the setup block
	/// again.
	/// </summary>
	private static BinaryStreamReader reader;

	/// <summary>
	/// Key derived during setup and reused for every later lookup; it also masks each entry's key
	/// bytes.
	/// </summary>
	private static int streamKey;

	/// <summary>
	/// When the header's first length is non-zero, this one key serves every entry; otherwise it
	/// stays null and entries carry their own keys.
	/// </summary>
	private static byte[] sharedKeyBytes;

	/// <summary>
	/// Accumulated by the static constructor, then consumed and zeroed by setup.
	/// </summary>
	private static int seed;

	/// <summary>
	/// Built from the caller checks and compared with expected values to choose between decoded
	/// text and a fallback result.
	/// </summary>
	private static int state;

	/// <summary>
	/// Fixed per-entry key length taken from the header when there is no shared key; -1 means each
	/// entry stores its own length.
	/// </summary>
	private static short keyLength;

	/// <summary>
	/// Besides caching results, this object is the lock that serializes all stream access and
	/// setup.
	/// </summary>
	private static ConcurrentDictionary<int, string> cache;

	/// <summary>
	/// If TrustedCaller is missing from these flags, setup forces state to a fixed value.
	/// </summary>
	private static ResolveFlags flags;

	/// <summary>
	/// Public key token of the executing assembly, or null when it has none; used as a second XOR
	/// mask on payloads.
	/// </summary>
	private static byte[] publicKeyToken;

	/// <summary>
	/// Little-endian reader: ReadInt16 and ReadInt32 throw EndOfStreamException on short data,
	/// while ReadBytes returns a shorter array instead.
	/// </summary>
	private sealed class BinaryStreamReader
	{
		private Stream stream;

		private byte[] buffer;

		public BinaryStreamReader(Stream source)
		{
			stream = source;
			buffer = new byte[4];
		}

		public Stream GetStream()
		{
			return stream;
		}

		public short ReadInt16()
		{
			FillBuffer(2);
			// Low byte first: the bytes 0x34 0x12 give 0x1234.
			return (short)(buffer[0] | (buffer[1] << 8));
		}

		public int ReadInt32()
		{
			FillBuffer(4);
			return buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24);
		}

		private static void ThrowEndOfStream()
		{
			throw new EndOfStreamException();
		}

		/// <summary>
		/// Loops because Stream.Read may return fewer bytes than requested; a zero-byte read means
		/// the stream ended early.
		/// </summary>
		private void FillBuffer(int count)
		{
			int offset = 0;
			int read = 0;
			if (count == 1)
			{
				read = stream.ReadByte();
				if (read == -1)
				{
					ThrowEndOfStream();
				}
				buffer[0] = (byte)read;
				return;
			}
			do
			{
				read = stream.Read(buffer, offset, count - offset);
				if (read == 0)
				{
					ThrowEndOfStream();
				}
				offset += read;
			}
			while (offset < count);
		}

		public void CloseStream()
		{
			Stream current = stream;
			stream = null;
			current?.Close();
			buffer = null;
		}

		/// <summary>
		/// Stops at end of stream and trims the array to the bytes actually read, so callers get a
		/// shorter result rather than an exception.
		/// </summary>
		public byte[] ReadBytes(int count)
		{
			if (count < 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			byte[] result = new byte[count];
			int total = 0;
			do
			{
				int read = stream.Read(result, total, count);
				if (read == 0)
				{
					break;
				}
				total += read;
				count -= read;
			}
			while (count > 0);
			if (total != result.Length)
			{
				byte[] truncated = new byte[total];
				Buffer.BlockCopy(result, 0, truncated, 0, total);
				result = truncated;
			}
			return result;
		}
	}

	/// <summary>
	/// Takes the frame that triggered type initialization and picks one of three branches by that
	/// method's declaring type: RuntimeMethodHandle, null (decided further by IsTrustedCaller) or
	/// any other type. Each branch sets a flag and mixes different constants into the value added
	/// to seed.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	static StringDecoder2()
	{
		int baseValue = 212251347;
		int offset = -1070688699 - baseValue;
		cache = new ConcurrentDictionary<int, string>();
		int skipFrames = 2;
		StackTrace stackTrace = new StackTrace(skipFrames, fNeedFileInfo: false);
		skipFrames -= 2;
		StackFrame stackFrame = stackTrace.GetFrame(skipFrames);
		int frameIndex = skipFrames;
		// If new StackTrace(2) has no frame at index 0, the full trace is used and frame 1 is
		// examined instead.
		if (stackFrame == null)
		{
			stackTrace = new StackTrace();
			frameIndex = 1;
			stackFrame = stackTrace.GetFrame(frameIndex);
		}
		int mix = ~-~-(-~~-~-~((baseValue ^ -1995449982) - offset)) ^ ~-(-~~-~-~(1377537688 + baseValue ^ offset));
		MethodBase method = stackFrame?.GetMethod();
		if (stackFrame != null)
		{
			mix ^= -~-~~-(-~~(1181011810 - baseValue + offset));
		}
		Type declaringType = method?.DeclaringType;
		if (declaringType == typeof(RuntimeMethodHandle))
		{
			mix ^= (-1088334774 ^ baseValue) - offset + skipFrames;
			flags = ResolveFlags.RuntimeInvoked | flags;
		}
		else if (declaringType == null)
		{
			if (IsTrustedCaller(stackTrace, frameIndex))
			{
				flags = ResolveFlags.TrustedCaller | flags;
				mix ^= -~~-(-~-~~(baseValue + 1070664664 + offset)) - skipFrames;
			}
			else
			{
				flags |= ResolveFlags.UntrustedCaller;
				mix ^= ~-(-~~-~-(-~~((-1088298903 ^ baseValue) - offset)));
			}
		}
		else
		{
			mix ^= -~~-~-~-~(baseValue + 1070698136 ^ offset) - skipFrames;
			flags |= ResolveFlags.TrustedCaller;
		}
		seed += mix;
	}

	/// <summary>
	/// A hit is a lock-free read from the ConcurrentDictionary; a miss decodes the entry and caches
	/// it unless the entry's flag says not to.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static string ResolveString(int id)
	{
		if (cache.TryGetValue(id, out var value))
		{
			return value;
		}
		return ResolveStringCore(id, storeInCache: true);
	}

	/// <summary>
	/// All stream reads happen inside the lock; decoding after the loop works on values captured
	/// there. The loop repeats only when an entry redirects to an id that is not yet cached.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static string ResolveStringCore(int id, bool storeInCache)
	{
		int baseValue = -1772130331;
		int offset = 373569507 - baseValue;
		int key;
		int entryFlags;
		int length;
		int callerState;
		int expectedState;
		int stateCheck;
		byte[] payload;
		byte[] xorKey;
		byte[] tokenKey;
		while (true)
		{
			lock (cache)
			{
				if (reader == null)
				{
					Assembly executingAssembly = Assembly.GetExecutingAssembly();
					Assembly callingAssembly;
					try
					{
						callingAssembly = Assembly.GetCallingAssembly();
					}
					catch (PlatformNotSupportedException)
					{
						callingAssembly = executingAssembly;
					}
					state |= baseValue ^ -375178599 ^ offset;
					Assembly assembly = executingAssembly;
					StringBuilder stringBuilder = new StringBuilder();
					int nameChars = 1290138173 - baseValue + offset;
					stringBuilder.Append((char)(byte)nameChars).Append((char)(byte)(nameChars >> 16)).Append((char)(byte)(nameChars >> 8))
						.Append((char)(byte)(nameChars >> 24));
					nameChars = (baseValue + 1458809936 - offset);
					stringBuilder.Append((char)(byte)(nameChars >> 16)).Append((char)(byte)nameChars).Append((char)(byte)(nameChars >> 24))
						.Append((char)(byte)(nameChars >> 8));
					nameChars = 54;
					stringBuilder.Append((char)(byte)nameChars);
					// The resource name is assembled from the bytes of integer constants.
					Stream stream = assembly.GetManifestResourceStream(stringBuilder.ToString());
					// The string table is not shipped: every id stands as its placeholder.
					if (stream == null)
					{
						return cache[id] = "OKW_" + id;
					}
					int skipFrames = 2;
					StackTrace stackTrace = new StackTrace(skipFrames, fNeedFileInfo: false);
					state ^= ((377143597 - baseValue + offset) | skipFrames);
					skipFrames -= 2;
					StackFrame frame = stackTrace.GetFrame(skipFrames);
					int frameIndex = skipFrames;
					if (frame == null)
					{
						stackTrace = new StackTrace();
						frameIndex = 1;
						frame = stackTrace.GetFrame(frameIndex);
					}
					MethodBase method = frame?.GetMethod();
					state ^= skipFrames + (baseValue + -377136999 - offset);
					Type declaringType = method?.DeclaringType;
					if (frame == null)
					{
						state ^= 377356442 - baseValue + offset;
					}
					bool suspicious = declaringType == typeof(RuntimeMethodHandle);
					state ^= baseValue ^ -373577541 ^ offset;
					if (!suspicious)
					{
						suspicious = declaringType == null;
						if (suspicious)
						{
							if (IsTrustedCaller(stackTrace, frameIndex))
							{
								suspicious = false;
							}
							else
							{
								state ^= 377356410 - baseValue + offset;
							}
						}
					}
					if (suspicious == (stackTrace != null))
					{
						state = 32 ^ state;
					}
					state ^= (baseValue ^ -373575299 ^ offset) | (skipFrames + 1);
					reader = new BinaryStreamReader(stream);
					// The first header field, unmasked, is the length of a shared key; zero means
					// a second field gives the per-entry key length.
					short sharedLength = (short)(reader.ReadInt16() ^ (short)~-(-~~-~-~-~(baseValue + -377134489 - offset)));
					if (sharedLength != 0)
					{
						sharedKeyBytes = reader.ReadBytes(sharedLength);
					}
					else
					{
						keyLength = (short)(reader.ReadInt16() ^ (short)(-~~-(-~-~~((baseValue ^ 373573867) + offset))));
					}
					callingAssembly = assembly;
					AssemblyName assemblyName = GetAssemblyName(callingAssembly);
					publicKeyToken = GetPublicKeyToken(assemblyName);
					// Seed is consumed and zeroed here, so the static constructor's contribution
					// reaches the key once per setup.
					key = seed;
					seed = 0;
					key ^= -709526682 + baseValue ^ offset;
					// The checksum is folded into the key, so every stream position computed below
					// depends on what ComputeChecksum returns.
					long checksum = IntegrityCheck.ComputeChecksum();
					key ^= (int)checksum;
					key ^= (baseValue ^ 815927465) - offset;
					int mixSeed = -976395482 + baseValue + offset ^ key;
					int mixed = (373572408 - baseValue ^ offset) * mixSeed % (baseValue + -345827830 + offset);
					int step = 373569624 - baseValue - offset;
					// Each item of the sequence is mixed into mixed, and the result is added to
					// the key below.
					ITypedOperation<int> enumerator = ((ITypedEnumerable<int>)new SequenceSources.CombinedSequence(baseValue + -373569509 | offset) { Count = mixed }).GetEnumerator();
					try
					{
						while (enumerator.IsValid())
						{
							int item = enumerator.GetValue();
							mixed ^= item - step;
							step -= (((mixed + 3) & -256) >> 8);
						}
					}
					finally
					{
						enumerator?.Refresh();
					}
					key ^= 377852185 - baseValue + offset + ~-~-(-~~-~(baseValue + -377137436 - offset));
					int mixResult = mixed;
					key ^= ~-(-~-~-~~-~((baseValue ^ -324320560) + offset));
					key += mixResult;
					streamKey = key;
					state = (state & (642004821 - baseValue - offset)) ^ (-377131627 + baseValue ^ offset);
					if ((flags & ResolveFlags.TrustedCaller) == 0)
					{
						state = -373619807 ^ baseValue ^ offset;
					}
				}
				else
				{
					key = streamKey;
				}
				// When state equals this particular value, a fixed three-character string is
				// returned without reading the entry.
				if (state == -373525545 + baseValue + offset)
				{
					char[] array = new char[3]
					{
						(char)(-373577661 ^ baseValue ^ offset),
						'0',
						(char)(-373569419 + baseValue + offset)
					};
					return new string(array);
				}
				// The stream offset is id XORed with constants and the derived key, so a wrong key
				// reads from the wrong place.
				int position = id ^ (baseValue ^ 1182964075) - offset ^ key;
				position ^= baseValue + -1922249239 ^ offset;
				reader.GetStream().Position = position;
				if (sharedKeyBytes != null)
				{
					xorKey = sharedKeyBytes;
				}
				else
				{
					short entryKeyLength;
					if (keyLength == -1)
					{
						entryKeyLength = (short)(reader.ReadInt16() ^ (baseValue ^ 373570503) + offset ^ position);
					}
					else
					{
						entryKeyLength = keyLength;
					}
					xorKey = ((entryKeyLength != 0) ? reader.ReadBytes(entryKeyLength) : null);
					if (xorKey != null)
					{
						// Each key byte is XORed with byte (i & 3) of streamKey, lowest byte
						// first: i = 5 uses bits 8–15.
						for (int i = 0; i != xorKey.Length; i++)
						{
							xorKey[i] ^= (byte)(streamKey >> ((3 & i) << 3));
						}
					}
				}
				// The header is unmasked with the position, constants and key; one special value
				// marks a redirect to another id.
				int entryHeader = reader.ReadInt32() ^ position ^ ~-(-~~-(-~-~~(baseValue + 654374692 - offset))) ^ key;
				if (entryHeader == (377137125 - baseValue | offset))
				{
					byte[] redirect = reader.ReadBytes(4);
					id = -1408648946 + baseValue - offset ^ key;
					// The four bytes fill bits 8–15, 24–31, 0–7 and 16–23 in turn, and the result
					// is XORed with a negated key-derived value. If that id is already cached, its
					// string is returned; otherwise the loop reads the new entry.
					id = (redirect[2] | (redirect[3] << 16) | (redirect[0] << 8) | (redirect[1] << 24)) ^ -id;
					if (cache.TryGetValue(id, out var redirected))
					{
						return redirected;
					}
					continue;
				}
				expectedState = 375111517 - baseValue ^ offset;
				callerState = state;
				entryFlags = entryHeader;
				stateCheck = callerState - 12;
				// The low bits of the header give the payload length; the other bits are the flags
				// tested after the loop.
				length = entryHeader & (baseValue + -105134052 + offset);
				payload = reader.ReadBytes(length);
				tokenKey = publicKeyToken;
			}
			break;
		}
		bool singleByteChars = (entryFlags & (700164123 ^ baseValue) - offset) != 0;
		bool compressed = (entryFlags & -1770346521 - baseValue + offset) != 0;
		bool skipCache = (entryFlags & baseValue + 159733785 - offset) != 0;
		byte[] data = payload;
		byte[] keyBytes = xorKey;
		// keyBytes must hold at least three bytes here: indices 0 and 2 seed the generator and
		// index 1 masks every byte.
		byte keyByte = keyBytes[1];
		int dataLength = data.Length;
		// Each output byte depends on the previous ciphertext byte, so an entry has to be decoded
		// from its first byte.
		byte previous = (byte)(dataLength + 11 ^ (7 + keyByte));
		uint generator = ((uint)keyBytes[0] + ((uint)keyBytes[2] << 8)) + ((uint)previous << 3);
		ushort randomBits = 0;
		for (int index = 0; index < dataLength; index++)
		{
			if ((index & 1) == 0)
			{
				// The generator advances once every two bytes; its high 16 bits supply two random
				// bytes, low byte first.
				generator = generator * (uint)(baseValue ^ -373756954 ^ offset) + (uint)(376100518 - baseValue - offset);
				randomBits = (ushort)(generator >> 16);
			}
			byte randomByte = (byte)randomBits;
			randomBits >>= 8;
			byte current = data[index];
			data[index] = (byte)(keyByte ^ current ^ 3 + previous ^ randomByte);
			previous = current;
		}
		payload = data;
		// The token mask is applied when exactly one of these holds: a token exists, or state
		// differs from the expected value.
		if ((tokenKey != null) != (callerState != expectedState))
		{
			for (int j = 0; j < length; j++)
			{
				// Token bytes repeat every eight positions and are rotated left by three bits:
				// 0x81 becomes 0x0C.
				byte tokenByte = tokenKey[7 & j];
				tokenByte = (byte)((tokenByte << 3) | (tokenByte >> 5));
				payload[j] = (byte)(payload[j] ^ tokenByte);
			}
		}
		byte[] decoded;
		int decodedLength;
		if (compressed)
		{
			// The decoded length comes from the first four bytes (indices 2, 0, 3 and 1 filling
			// bits 0–7, 16–23, 8–15 and 24–31), and compressed data starts at offset 4.
			decodedLength = payload[2] | (payload[0] << 16) | (payload[3] << 8) | (payload[1] << 24);
			decoded = new byte[decodedLength];
			Decompress(payload, 4, decoded);
		}
		else
		{
			decoded = payload;
			decodedLength = length;
		}
		string result;
		// One byte per character is used only when the state check matches; otherwise bytes are
		// paired as UTF-16 little-endian.
		if (singleByteChars && stateCheck == expectedState - 12)
		{
			char[] narrowChars = new char[decodedLength];
			for (int k = 0; k < decodedLength; k++)
			{
				narrowChars[k] = (char)decoded[k];
			}
			result = new string(narrowChars);
		}
		else
		{
			char[] wideChars = new char[decodedLength / 2];
			int sourceIndex = 0;
			int charIndex = 0;
			for (; sourceIndex < decodedLength; sourceIndex += 2)
			{
				wideChars[charIndex++] = (char)(decoded[sourceIndex] | (decoded[sourceIndex + 1] << 8));
			}
			result = new string(wideChars);
		}
		stateCheck += ((baseValue ^ 373577572) + offset + (stateCheck & 3)) << 5;
		// The same transform is applied to stateCheck and to the expected value. On a mismatch,
		// the result becomes a number formatted with a one-character format string.
		if (stateCheck != expectedState - 12 + ((373569634 - baseValue - offset + ((expectedState - 12) & 3)) << 5))
		{
			int fallback = id + length ^ (-376758879 + baseValue ^ offset) ^ stateCheck & (373576426 ^ baseValue) + offset;
			StringBuilder formatBuilder = new StringBuilder();
			int formatChar = baseValue + -377137215 ^ offset;
			formatBuilder.Append((char)(byte)formatChar);
			result = fallback.ToString(formatBuilder.ToString());
		}
		// Results are interned and cached unless the entry's flag or the caller opts out. When the
		// cache count reaches the threshold, the stream and key material are released, with a
		// re-check under the lock.
		if (!skipCache & storeInCache)
		{
			result = string.Intern(result);
			cache[id] = result;
			if (cache.Count == 377142509 - baseValue + offset)
			{
				lock (cache)
				{
					if (reader != null)
					{
						reader.CloseStream();
						reader = null;
						sharedKeyBytes = null;
						publicKeyToken = null;
					}
				}
			}
		}
		return result;
	}

	private static AssemblyName GetAssemblyName(Assembly assembly)
	{
		try
		{
			return assembly.GetName();
		}
		catch
		{
			// If GetName throws, the name is rebuilt by parsing FullName.
			return new AssemblyName(assembly.FullName);
		}
	}

	private static byte[] GetPublicKeyToken(AssemblyName assemblyName)
	{
		byte[] token = assemblyName.GetPublicKeyToken();
		// An empty token is turned into null, so unsigned assemblies look the same whichever form
		// the runtime returns.
		if (token != null && token.Length == 0)
		{
			token = null;
		}
		return token;
	}

	/// <summary>
	/// Checks the frame after index: its assembly passes if its token is eight bytes with specific
	/// first and last bytes. Failing that, later frames are scanned, and any frame from this
	/// class's own assembly makes the result true.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool IsTrustedCaller(StackTrace stackTrace, int index)
	{
		StackFrame frame = stackTrace.GetFrame(++index);
		Assembly assembly = frame?.GetMethod()?.DeclaringType?.Assembly;
		if (assembly != null)
		{
			byte[] token = GetPublicKeyToken(GetAssemblyName(assembly));
			if (token != null && token.Length == 8 && token[0] == 183 && token[7] == 137)
			{
				return true;
			}
		}
		while (true)
		{
			frame = stackTrace.GetFrame(++index);
			if (frame == null)
			{
				break;
			}
			assembly = frame.GetMethod()?.DeclaringType?.Assembly;
			if (!(assembly != null) || !(assembly == typeof(StringDecoder2).Assembly))
			{
				continue;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// LZ-style decoder: every eight items a flag byte is read, and its bits are tested from low to
	/// high. A set bit marks a two-byte back-reference: length is the first byte's top six bits
	/// plus 3, and distance is the low ten bits across both bytes. For example, 0x09 0x02 gives
	/// length 5 and distance 258.
	/// </summary>
	private static void Decompress(byte[] input, int inputIndex, byte[] output)
	{
		int outputIndex = 0;
		int flagBit = 128;
		int flagByte = 0;
		int total = output.Length;
		while (outputIndex < total)
		{
			// flagBit starts at 128, so the first shift reaches 256 and forces a flag byte to be
			// read before the first item.
			if ((flagBit <<= 1) == 256)
			{
				flagBit = 1;
				flagByte = input[inputIndex++];
			}
			if ((flagByte & flagBit) != 0)
			{
				int copyLength = (input[inputIndex] >> 2) + 3;
				int distance = ((input[inputIndex] << 8) | input[inputIndex + 1]) & 0x3FF;
				inputIndex += 2;
				int source = outputIndex - distance;
				// A reference that points before the start of the output ends decoding, leaving
				// the rest of output as zeros.
				if (source < 0)
				{
					return;
				}
				// Bytes are copied one at a time, so a reference that overlaps the bytes being
				// written repeats a short run.
				while (--copyLength >= 0 && outputIndex < total)
				{
					output[outputIndex++] = output[source++];
				}
				continue;
			}
			output[outputIndex++] = input[inputIndex++];
		}
	}
}
