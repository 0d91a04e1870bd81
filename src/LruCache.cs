using System.Collections.Generic;

/// <summary>
/// A least-recently-used cache of a fixed size: Get reads (and refreshes) an entry, Put adds or
/// replaces one and drops the least recently used entry when the cache is full.
/// </summary>
internal sealed class LruCache<K, V>
{
	private readonly int capacity;
	private readonly Dictionary<K, LinkedListNode<KeyValuePair<K, V>>> entries = new Dictionary<K, LinkedListNode<KeyValuePair<K, V>>>();
	private readonly LinkedList<KeyValuePair<K, V>> order = new LinkedList<KeyValuePair<K, V>>();
	private readonly object syncRoot = new object();

	public LruCache(int capacity)
	{
		this.capacity = capacity;
	}

	/// <summary>The value cached under key, or the default when there is none.</summary>
	public V Get(K key)
	{
		lock (syncRoot)
		{
			LinkedListNode<KeyValuePair<K, V>> node;
			if (!entries.TryGetValue(key, out node))
			{
				return default(V);
			}
			order.Remove(node);
			order.AddFirst(node);
			return node.Value.Value;
		}
	}

	public void Put(K key, V value)
	{
		lock (syncRoot)
		{
			LinkedListNode<KeyValuePair<K, V>> node;
			if (entries.TryGetValue(key, out node))
			{
				order.Remove(node);
			}
			else if (entries.Count >= capacity)
			{
				entries.Remove(order.Last.Value.Key);
				order.RemoveLast();
			}
			entries[key] = order.AddFirst(new KeyValuePair<K, V>(key, value));
		}
	}
}
