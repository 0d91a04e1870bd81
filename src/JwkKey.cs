/// <summary>One key of a JSON Web Key Set (RFC 7517); the field names are those of the JSON.</summary>
public sealed class JwkKey
{
	public string kty { get; set; }

	public string alg { get; set; }

	public string use { get; set; }

	public string kid { get; set; }

	public string n { get; set; }

	public string e { get; set; }
}
