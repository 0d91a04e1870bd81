using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace JalraVia.Model
{
	/// <summary>
	/// The persistent key-value store behind the login cooldown, the rate limiter, the monotonic
	/// clock and the expiry token: one JSON file under the user's application-data folder, read
	/// and written whole under a lock.
	/// </summary>
	internal static class CredentialStore
	{
		private static readonly JsonFileStore store = new JsonFileStore("credentials.json");

		public static long hqc(string key, long defaultValue)
		{
			return store.Get(key, defaultValue);
		}

		public static int hqd(string key, int defaultValue)
		{
			return store.Get(key, defaultValue);
		}

		public static void hqf(string key, long value)
		{
			store.Set(key, value, null, null);
		}

		/// <summary>Writes both values in one save.</summary>
		public static void hqg(string key, long value, string key2, long value2)
		{
			store.Set(key, value, key2, value2);
		}

		public static string GetUnprotectedString(string key, string defaultValue)
		{
			return store.Get(key, defaultValue);
		}

		public static long GetUnprotectedLong(string key, long defaultValue)
		{
			return store.Get(key, defaultValue);
		}

		public static void SetProtected(string key, long value, string key2, string value2)
		{
			store.Set(key, value, key2, value2);
		}
	}

	/// <summary>A dictionary kept as one JSON file in the user's application-data folder.</summary>
	internal sealed class JsonFileStore
	{
		private readonly object sync = new object();

		private readonly string path;

		public JsonFileStore(string fileName)
		{
			path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VpnClient", fileName);
		}

		public T Get<T>(string key, T defaultValue)
		{
			lock (sync)
			{
				Dictionary<string, object> values = Load();
				if (key == null || !values.TryGetValue(key, out object value) || value == null)
				{
					return defaultValue;
				}
				try
				{
					return (T)Convert.ChangeType(value, typeof(T));
				}
				catch (Exception)
				{
					return defaultValue;
				}
			}
		}

		public void Set(string key, object value, string key2, object value2)
		{
			lock (sync)
			{
				Dictionary<string, object> values = Load();
				values[key] = value;
				if (key2 != null)
				{
					values[key2] = value2;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, JsonConvert.SerializeObject(values));
			}
		}

		private Dictionary<string, object> Load()
		{
			try
			{
				if (File.Exists(path))
				{
					return JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)) ?? new Dictionary<string, object>();
				}
			}
			catch (Exception)
			{
			}
			return new Dictionary<string, object>();
		}
	}
}
