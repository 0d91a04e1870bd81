using System.Runtime.Serialization;

namespace JalraVia.GoogleLogin
{
	/// <summary>The claims of an OpenID Connect ID token, under their registered claim names.</summary>
	[DataContract]
	public sealed class IdTokenPayload
	{
		[DataMember(Name = "iss")]
		public string Issuer { get; set; }

		[DataMember(Name = "aud")]
		public string Audience { get; set; }

		[DataMember(Name = "exp")]
		public long ExpiresAtUnix { get; set; }

		[DataMember(Name = "iat")]
		public long IssuedAtUnix { get; set; }

		[DataMember(Name = "nonce")]
		public string Nonce { get; set; }

		[DataMember(Name = "sub")]
		public string Subject { get; set; }

		[DataMember(Name = "email")]
		public string Email { get; set; }

		[DataMember(Name = "email_verified")]
		public bool EmailVerified { get; set; }

		[DataMember(Name = "hd")]
		public string HostedDomain { get; set; }

		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "given_name")]
		public string GivenName { get; set; }

		[DataMember(Name = "family_name")]
		public string FamilyName { get; set; }

		[DataMember(Name = "picture")]
		public string Picture { get; set; }

		[DataMember(Name = "locale")]
		public string Locale { get; set; }
	}
}
