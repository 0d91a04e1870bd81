/*
 * Writes, decompresses and reads files on disk, and defines ServerProfile, a sortable entry that
 * holds a name, an executable path, a parameter string, an address list and a favourite rank.
 * WriteFile replaces any existing file and can mark it hidden. It logs a failure and returns
 * false, while ReadAllText logs a failure and rethrows it. DecompressTo streams gzip data from a
 * byte array into a new file and lets its exceptions reach the caller. ServerProfile sorts by
 * favor from highest to lowest, then by name, so a sorted list puts the favourite profiles first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

public static class FileHelper
{
	/// <summary>
	/// Deletes any existing file at p1, writes all of p2, and when p3 is true adds the Hidden
	/// attribute. A failed delete or a failed attribute change is ignored. Any other exception,
	/// including a null p2 failing at p2.Length, is logged and returns false.
	/// </summary>
	public static bool WriteFile(string p1, byte[] p2, bool p3)
	{
		try
		{
			FileInfo fileInfo = new FileInfo(p1);
			if (fileInfo.Exists)
			{
				try
				{
					File.Delete(p1);
				}
				catch (Exception)
				{ }
			}
			// FileMode.Create creates the file or truncates it, so on success the file holds
			// exactly the bytes of p2.
			using (FileStream fileStream = new FileStream(p1, FileMode.Create, FileAccess.Write))
			{
				fileStream.Write(p2, 0, p2.Length);
			}
			if (p3)
			{
				try
				{
					// ORs Hidden into the attributes the file already has, so flags such as
					// ReadOnly or Archive stay set.
					File.SetAttributes(p1, File.GetAttributes(p1) | FileAttributes.Hidden);
				}
				catch (Exception)
				{ }
			}
			return true;
		}
		catch (Exception ex)
		{
			Logger.LogInfo(ex);
		}
		return false;
	}

	/// <summary>
	/// Creates or overwrites p1, then copies the gzip-decompressed contents of p2 into it. The file
	/// is created before any data is read, so bad gzip data throws to the caller and can leave an
	/// empty or partial file behind.
	/// </summary>
	public static void DecompressTo(string p1, byte[] p2)
	{
		byte[] array = new byte[4096];
		int read;
		using (FileStream fileStream = File.Create(
			p1
			))
		{
			// With leaveOpen false, disposing the GZipStream also disposes the MemoryStream that
			// wraps p2.
			using (GZipStream gzipStream = new GZipStream(new MemoryStream(p2), CompressionMode.Decompress, false))
			{
				// Read returns 0 only at the end of the decompressed data, which ends the loop.
				// Only read bytes are written because the last chunk is usually shorter than 4096.
				while ((read = gzipStream.Read(array, 0, array.Length)) > 0)
				{
					fileStream.Write(array, 0, read);
				}
			}
		}
	}

    public static string ReadAllText(string path)
    {
        // Decodes with Encoding.Default, whose code page depends on the runtime and the machine.
        // The StreamReader still switches encoding if the file starts with a byte order mark.
        return ReadAllText(path, Encoding.Default);
    }

    public static string ReadAllText(string path, Encoding encoding)
    {
        try
        {
            // FileShare.ReadWrite lets the file be read while another process or stream still has
            // it open for writing.
            using (FileStream stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream, encoding))
            {
                return reader.ReadToEnd();
            }
        }
        catch (Exception e)
        {
            Logger.LogInfo(e);
            // Logs the failure, then rethrows it, so callers of either overload still see the
            // exception.
            throw e;
        }
    }

}

/// <summary>
/// CompareTo sorts the highest favor first, then by name with the culture-sensitive string
/// comparison. ToString gives the text that ProfileComboBox draws for each item.
/// </summary>
public sealed class ServerProfile : IComparable<ServerProfile>
{
	private string _id;

	private string _name;

	private int _favor;

	private string _exePath;

	private string _parameter;

	private List<string> _ips;

	private bool _selected;

	private bool _userAdd;

	public string id
	{
		get
		{
			return _id;
		}
		set
		{
			_id = value;
		}
	}

	public string name
	{
		get
		{
			return _name;
		}
		set
		{
			_name = value;
		}
	}

	public int favor
	{
		get
		{
			return _favor;
		}
		set
		{
			_favor = value;
		}
	}

	public string exe_path
	{
		get
		{
			return _exePath;
		}
		set
		{
			_exePath = value;
		}
	}

	public string paramter
	{
		get
		{
			return _parameter;
		}
		set
		{
			_parameter = value;
		}
	}

	public List<string> ips
	{
		get
		{
			return _ips;
		}
		set
		{
			_ips = value;
		}
	}

	public bool selected
	{
		get
		{
			return _selected;
		}
		set
		{
			_selected = value;
		}
	}

	public bool useradd
	{
		get
		{
			return _userAdd;
		}
		set
		{
			_userAdd = value;
		}
	}

	/// <summary>
	/// Only this constructor stamps id with the current tick count as text. The other two leave id
	/// null, and RegionCatalog.IsBuiltIn then treats the profile as custom.
	/// </summary>
	public ServerProfile()
	{
		id = Convert.ToString(DateTime.Now.Ticks);
		selected = false;
		useradd = false;
	}

	/// <summary>
	/// Sets only name and exe_path, so ips stays null and favor stays 0.
	/// </summary>
	public ServerProfile(string p1, string p2)
	{
		name = p1;
		exe_path = p2;
	}

	/// <summary>
	/// Stores the caller's list reference itself, so later changes to p2 also appear through ips.
	/// </summary>
	public ServerProfile(string p1, List<string> p2)
	{
		name = p1;
		ips = p2;
	}

	public override string ToString()
	{
		return name;
	}

    public int CompareTo(ServerProfile other)
    {
        // Returning 1 orders a null before any profile, as IComparable requires.
        if (other == null) return 1;

        // Example: a profile with favor 2 compared with one with favor 1 returns -1 and sorts
        // first. When favors are equal, the names decide, so this.name must not be null.
        if (this.favor > other.favor)
            return -1;

        if (this.favor < other.favor)
            return 1;

        return this.name.CompareTo(other.name);
    }

}
