using System;

// The helper types StringDecoder2 calls while it opens its string table. The table is hidden data
// that is not in the source, so these keep the plainest bodies and derive no key.

/// <summary>How the first caller of the decoder was judged.</summary>
[Flags]
internal enum ResolveFlags
{
	None = 0,
	RuntimeInvoked = 1,
	TrustedCaller = 2,
	UntrustedCaller = 4
}

internal static class IntegrityCheck
{
	public static long ComputeChecksum()
	{
		return 0L;
	}
}

internal interface ITypedEnumerable<T>
{
	ITypedOperation<T> GetEnumerator();
}

internal interface ITypedOperation<T>
{
	bool IsValid();

	T GetValue();

	void Refresh();
}

internal static class SequenceSources
{
	/// <summary>Stands for the sequence the key derivation folds in; it yields no values.</summary>
	internal sealed class CombinedSequence : ITypedEnumerable<int>, ITypedOperation<int>
	{
		public int Count { get; set; }

		public CombinedSequence(int start)
		{
		}

		public ITypedOperation<int> GetEnumerator()
		{
			return this;
		}

		public bool IsValid()
		{
			return false;
		}

		public int GetValue()
		{
			return 0;
		}

		public void Refresh()
		{
		}
	}
}
