/// <summary>PacketClassifier's verdict on one packet.</summary>
public enum PacketVerdict
{
	Drop,
	Tiny,
	Burst,
	Normal
}
