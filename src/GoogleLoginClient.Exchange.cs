using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class GoogleLoginClient
{
    private const string TokenEndpoint = "https://oauth2.googleapis.com/token";

    /// <summary>
    /// Trades the authorization code for tokens (RFC 6749, section 4.1.3) with the PKCE verifier
    /// (RFC 7636, section 4.5). The client id is the profile name and the client secret the
    /// process name.
    /// </summary>
    private async Task<TokenResult> exchangeCodeForTokenAsync(string code, string codeVerifier, string redirectUri, CancellationToken cancellationToken)
    {
        var form = new FormUrlEncodedContent(new[]
        {
            pair("grant_type", "authorization_code"),
            pair("code", code),
            pair("code_verifier", codeVerifier),
            pair("redirect_uri", redirectUri),
            pair("client_id", this.options.GetProfileName()),
            pair("client_secret", this.options.GetProcessName() ?? string.Empty)
        });
        using (var response = await this.httpClient.PostAsync(TokenEndpoint, form, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
            var result = response.IsSuccessStatusCode ? GoogleLoginClient.deserializeObject<TokenResult>(body) : null;
            if (result == null || string.IsNullOrWhiteSpace(result.IdToken))
            {
                throw new SessionException("The token exchange failed: " + (int)response.StatusCode + " " + body);
            }
            return result;
        }
    }

    [DataContract]
    private sealed class TokenResult
    {
        [DataMember(Name = "id_token")]
        public string IdToken { get; set; }
    }
}
