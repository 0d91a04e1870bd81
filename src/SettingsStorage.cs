/*
 * Saves an OpenVPNManagerSettings object as XML with XmlSerializer and reads it back. Both methods
 * use the same type, so a file written by SaveSettings loads with LoadSettings.
 */
using System.IO;
using System.Xml.Serialization;

public sealed class SettingsStorage
{
    public SettingsStorage() { }
    public void SaveSettings(string filename, VietPN.OpenVPNManagerSettings xml)
    {
        // FileMode.Create truncates an existing file, so each save fully replaces the earlier
        // settings.
        var stream = File.Open(filename, FileMode.Create);
        XmlSerializer serializer = new XmlSerializer(xml.GetType());
        serializer.Serialize(stream, xml);
        stream.Close();
    }
    public VietPN.OpenVPNManagerSettings LoadSettings(string filename)
    {
        // FileMode.Open throws if the file does not exist.
        var stream = File.Open(filename, FileMode.Open);
        XmlSerializer serializer = new XmlSerializer(typeof(VietPN.OpenVPNManagerSettings));
        VietPN.OpenVPNManagerSettings xmlst = (VietPN.OpenVPNManagerSettings)serializer.Deserialize(stream);
        stream.Close();
        return xmlst;
    }
}
