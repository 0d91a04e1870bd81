// Stand-in for the Windows Script Host shell object (COM, IWshRuntimeLibrary), which can't be had
// here: it reads and writes the target, arguments and description of a .lnk shortcut in the Shell
// Link format (MS-SHLLINK), and names the special folders. See the README.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }

        string Arguments { get; set; }

        string Description { get; set; }

        void Save();
    }
}

public sealed class ShellObject
{
    public readonly SpecialFolders oit = new SpecialFolders();

    /// <summary>CreateShortcut: opens the shortcut at path, reading it when the file exists.</summary>
    public object __n9f272df1f7e4e700acb33223(string path)
    {
        return new ShellLink(path);
    }

    public sealed class SpecialFolders
    {
        /// <summary>Item: the path of a special folder by its name ("Desktop", "Programs", ...).</summary>
        public object __n7e159780108535f21b16636a(ref object name)
        {
            Environment.SpecialFolder folder;
            if (!Enum.TryParse(Convert.ToString(name), true, out folder))
            {
                folder = Environment.SpecialFolder.Desktop;
            }
            return Environment.GetFolderPath(folder);
        }
    }

    private sealed class ShellLink : IWshRuntimeLibrary.IWshShortcut
    {
        private const int HasLinkTargetIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8, HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

        private static readonly byte[] LinkClsid = new Guid("00021401-0000-0000-C000-000000000046").ToByteArray();

        private readonly string path;

        public string TargetPath { get; set; } = string.Empty;

        public string Arguments { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public ShellLink(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                Read(File.ReadAllBytes(path));
            }
        }

        private void Read(byte[] data)
        {
            int flags = BitConverter.ToInt32(data, 20);
            int pos = 76;
            if ((flags & HasLinkTargetIdList) != 0)
            {
                pos += 2 + BitConverter.ToUInt16(data, pos);
            }
            if ((flags & HasLinkInfo) != 0)
            {
                int size = BitConverter.ToInt32(data, pos);
                int localBasePath = BitConverter.ToInt32(data, pos + 16);
                if (localBasePath > 0)
                {
                    int end = Array.IndexOf(data, (byte)0, pos + localBasePath);
                    TargetPath = Encoding.Default.GetString(data, pos + localBasePath, end - pos - localBasePath);
                }
                pos += size;
            }
            bool unicode = (flags & IsUnicode) != 0;
            int[] order = { HasName, HasRelativePath, HasWorkingDir, HasArguments, HasIconLocation };
            foreach (int bit in order)
            {
                if ((flags & bit) == 0)
                {
                    continue;
                }
                int count = BitConverter.ToUInt16(data, pos);
                int bytes = unicode ? count * 2 : count;
                string text = unicode ? Encoding.Unicode.GetString(data, pos + 2, bytes) : Encoding.Default.GetString(data, pos + 2, bytes);
                pos += 2 + bytes;
                if (bit == HasName)
                {
                    Description = text;
                }
                else if (bit == HasArguments)
                {
                    Arguments = text;
                }
            }
        }

        /// <summary>Writes a shortcut with a local target path, the description and the arguments.</summary>
        public void Save()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                int flags = HasLinkInfo | IsUnicode | (Description.Length > 0 ? HasName : 0) | (Arguments.Length > 0 ? HasArguments : 0);
                writer.Write(76);
                writer.Write(LinkClsid);
                writer.Write(flags);
                writer.Write(new byte[76 - 24]);
                byte[] target = Encoding.Default.GetBytes(TargetPath + "\0");
                writer.Write(28 + target.Length + 1);
                writer.Write(28);
                writer.Write(1);
                writer.Write(0);
                writer.Write(28);
                writer.Write(0);
                writer.Write(28 + target.Length);
                writer.Write(target);
                writer.Write((byte)0);
                foreach (string text in new[] { Description, Arguments })
                {
                    if (text.Length > 0)
                    {
                        writer.Write((ushort)text.Length);
                        writer.Write(Encoding.Unicode.GetBytes(text));
                    }
                }
                writer.Write(0);
                File.WriteAllBytes(path, stream.ToArray());
            }
        }
    }
}
