/*
 * Runs a browser-based Google sign-in with PKCE, a random state and a nonce, and turns the checked
 * ID token into a session object. LoginAsync creates the random values and builds the
 * authorization URL. It passes the URL to the configured open action and waits on a local callback
 * listener. It then checks what comes back, exchanges the code for tokens, validates the ID token
 * and copies its claims into a SettingsBag attached to the session. The token exchange and the
 * validator share one HttpClient, which is disposed only when this instance created it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalraVia.GoogleLogin;

public sealed partial class GoogleLoginClient : IDisposable
{
    /// <summary>
    /// Validated once in the constructor, then read on every login for the timeout, the listener,
    /// URL parameters and claim checks.
    /// </summary>
    private readonly ConnectionOptions options;
    private readonly HttpClient httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient itself. Dispose relies on it, so an
    /// injected client is left for its owner to dispose.
    /// </summary>
    private readonly bool ownsHttpClient;
    /// <summary>
    /// Set by Dispose and checked at the start of LoginAsync, so a disposed client throws
    /// ObjectDisposedException and never reaches its HttpClient.
    /// </summary>
    private bool disposed;

    public GoogleLoginClient(ConnectionOptions configProvider) : this(configProvider, null)
    {
    }

    /// <summary>
    /// Validate runs before any field is set, so an invalid configuration throws before any
    /// HttpClient is created. The 30 second timeout applies only to a client created here; an
    /// injected client keeps its own timeout.
    /// </summary>
    internal GoogleLoginClient(ConnectionOptions configProvider, HttpClient httpClient)
    {
        if (configProvider == null) { throw new ArgumentNullException(StringDecoder2.ResolveString(1901956435)); }

        configProvider.Validate();
        this.options = configProvider;
        this.httpClient = httpClient ?? new HttpClient();
        this.ownsHttpClient = httpClient == null;
        if (this.ownsHttpClient) { this.httpClient.Timeout = TimeSpan.FromSeconds(30.0); }
    }

    public async Task<ConnectionInfo2> LoginAsync(CancellationToken cancellationToken)
    {
        this.throwIfDisposed();
        // The flow timeout and the caller's token are linked, so either one can stop the wait for
        // the callback and the later network calls. All three disposables are released on every
        // exit, including exceptions.
        using (var flowTimeout = new CancellationTokenSource(this.options.GetTimeout()))
        using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, flowTimeout.Token))
        using (var listener = new CallbackServer(this.options.GetDelimiter()))
        {
            var callbackToken = linkedCts.Token;
            // Each login uses fresh random values. 32 bytes encode to 43 base64url characters and
            // the 64-byte verifier to 86. The verifier itself goes only to the token exchange,
            // while its SHA-256 hash goes into the URL.
            var state = GoogleLoginClient.createToken(32);
            var nonce = GoogleLoginClient.createToken(32);
            var codeVerifier = GoogleLoginClient.createToken(64);
            var codeChallenge = GoogleLoginClient.createCodeChallenge(codeVerifier);
            var prompt = this.buildAuthorizationUrl(listener.GetCallbackUrl(), state, nonce, codeChallenge);

            // The listener already exists and its callback URL is part of the prompt before the
            // open action runs.
            this.options.GetOpenAction().Invoke(prompt);

            ResourceLookup callback;
            try
            {
                callback = await listener.ListenAsync(state, callbackToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (OperationCanceledException)
            {
                // Only a timeout of this flow, with the caller's token not cancelled, becomes a
                // SessionException. A cancellation by the caller is rethrown unchanged.
                if (flowTimeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    throw new SessionException(StringDecoder2.ResolveString(1901955376));
                }
                throw;
            }

            var returnedState = callback.Lookup(StringDecoder2.ResolveString(1901956741));
            // The value returned with the callback must equal the generated state byte for byte. A
            // missing value compares as unequal, so the flow stops before any code is exchanged.
            if (!GoogleLoginClient.constantTimeEquals(state, returnedState))
            {
                throw new SessionException(StringDecoder2.ResolveString(1901956753));
            }

            var oauthError = callback.Lookup(StringDecoder2.ResolveString(1901956836));
            // An error reported in the callback ends the flow. One specific error value gets its
            // own message; any other is reported with the error and, when present, the description
            // appended.
            if (!string.IsNullOrEmpty(oauthError))
            {
                var description = callback.Lookup(StringDecoder2.ResolveString(1901956848));
                if (string.Equals(oauthError, StringDecoder2.ResolveString(1901956632), StringComparison.Ordinal))
                {
                    throw new SessionException(StringDecoder2.ResolveString(1901956652));
                }
                throw new SessionException(StringDecoder2.ResolveString(1901956717) + oauthError + (string.IsNullOrWhiteSpace(description) ? string.Empty : StringDecoder2.ResolveString(1901957026) + description));
            }

            var authorizationCode = callback.Lookup(StringDecoder2.ResolveString(1901957048));
            if (string.IsNullOrWhiteSpace(authorizationCode))
            {
                throw new SessionException(StringDecoder2.ResolveString(1901957045));
            }

            // The same callback URL used in the authorization request is sent along with the code
            // and the verifier.
            var tokenResult = await this.exchangeCodeForTokenAsync(
                authorizationCode,
                codeVerifier,
                listener.GetCallbackUrl(),
                callbackToken).ConfigureAwait(continueOnCapturedContext: false);

            var validator = new GoogleIdTokenValidator(this.httpClient);
            // The nonce generated for this login and the configured profile name and email value
            // go to the validator, which uses this instance's HttpClient.
            var payload = await validator.ValidateIdTokenAsync(
                tokenResult.IdToken,
                this.options.GetProfileName(),
                nonce,
                this.options.GetEmail(),
                callbackToken).ConfigureAwait(continueOnCapturedContext: false);

            // A token without a verified, non-blank email is refused even after validation
            // succeeds.
            if (!payload.EmailVerified || string.IsNullOrWhiteSpace(payload.Email))
            {
                throw new SessionException(StringDecoder2.ResolveString(1901956884));
            }
            // Checked only when GetEmail returns a non-blank value: the token's HostedDomain must
            // then equal it, ignoring case.
            if (!string.IsNullOrWhiteSpace(this.options.GetEmail()) && !string.Equals(payload.HostedDomain, this.options.GetEmail(), StringComparison.OrdinalIgnoreCase))
            {
                throw new SessionException(StringDecoder2.ResolveString(1901956973));
            }

            // The raw ID token becomes the session label, and its expiry, given in Unix seconds,
            // becomes the timestamp.
            var session = new ConnectionInfo2();
            session.SetLabel(tokenResult.IdToken);
            session.SetTimestamp(DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAtUnix));
            // Claims are copied one by one into the profile bag, including blank ones.
            var profile = new SettingsBag();
            profile.SetFirstText(payload.Subject);
            profile.SetSecondText(payload.Email);
            profile.SetEnabled(payload.EmailVerified);
            profile.SetThirdText(payload.Name);
            profile.SetFourthText(payload.GivenName);
            profile.SetFifthText(payload.FamilyName);
            profile.SetSixthText(payload.Picture);
            profile.SetSeventhText(payload.Locale);
            profile.SetEighthText(payload.HostedDomain);
            session.SetSource(profile);
            return session;
        }
    }

    /// <summary>
    /// Builds the query from fixed parameters plus optional ones, then escapes every key and value
    /// with Uri.EscapeDataString so values such as the redirect URI are percent-encoded. Blank
    /// scope entries are dropped before joining.
    /// </summary>
    private string buildAuthorizationUrl(string redirectUri, string state, string nonce, string codeChallenge)
    {
        var parameters = new List<KeyValuePair<string, string>>
        {
            pair(StringDecoder2.ResolveString(1901956318), this.options.GetProfileName()),
            pair(StringDecoder2.ResolveString(1901956156), redirectUri),
            pair(StringDecoder2.ResolveString(1901956456), StringDecoder2.ResolveString(1901957048)),
            pair(StringDecoder2.ResolveString(1901956476), string.Join(StringDecoder2.ResolveString(1901969626), this.options.GetServers().Where(scope => !string.IsNullOrWhiteSpace(scope)))),
            pair(StringDecoder2.ResolveString(1901956741), state),
            pair(StringDecoder2.ResolveString(1901949576), nonce),
            pair(StringDecoder2.ResolveString(1901949572), codeChallenge),
            pair(StringDecoder2.ResolveString(1901949615), StringDecoder2.ResolveString(1901949643))
        };

        // Optional parameters are appended only when their configured value is non-blank, so unset
        // options add no empty key to the URL.
        addOptionalParameter(parameters, StringDecoder2.ResolveString(1901949632), this.options.GetRegion());
        addOptionalParameter(parameters, StringDecoder2.ResolveString(1901949651), this.options.GetAccountName());
        addOptionalParameter(parameters, StringDecoder2.ResolveString(1901949665), this.options.GetPassword());
        addOptionalParameter(parameters, StringDecoder2.ResolveString(1901949680), this.options.GetEmail());

        return StringDecoder2.ResolveString(1901949455) + string.Join(StringDecoder2.ResolveString(1901949491), parameters.Select(parameter =>
            Uri.EscapeDataString(parameter.Key) + StringDecoder2.ResolveString(1901955384) + Uri.EscapeDataString(parameter.Value)));
    }

    /// <summary>
    /// Returns null for blank input, and also when the parsed object is not a T because of the as
    /// cast. Malformed JSON still throws from ReadObject.
    /// </summary>
    private static T deserializeObject<T>(string json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json)) { return null; }

        var serializer = new DataContractJsonSerializer(typeof(T));
        using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
        {
            return serializer.ReadObject(stream) as T;
        }
    }

    /// <summary>
    /// Uses a cryptographic generator rather than System.Random, so the state, nonce and verifier
    /// are not predictable from earlier values.
    /// </summary>
    private static string createToken(int byteCount)
    {
        var bytes = new byte[byteCount];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(bytes);
        }
        return encodeBase64Url(bytes);
    }

    private static string createCodeChallenge(string codeVerifier)
    {
        using (var sha256 = SHA256.Create())
        {
            // ASCII is enough because base64url text holds only ASCII characters. The 32-byte hash
            // encodes to 43 characters.
            return encodeBase64Url(sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
        }
    }

    private static string encodeBase64Url(byte[] value)
    {
        // Turns standard base64 into the URL-safe form: padding is dropped and '+' and '/' become
        // '-' and '_'. For example, bytes FB FF give "+/8=", which becomes "-_8".
        return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Visits every byte up to the longer length instead of returning at the first mismatch, so the
    /// time taken does not show how much of the value matched. The lengths are folded in first:
    /// "ab" against "abc" gives 2 XOR 3 = 1, so the result is false.
    /// </summary>
    private static bool constantTimeEquals(string left, string right)
    {
        if (left == null || right == null) { return false; }

        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        var difference = leftBytes.Length ^ rightBytes.Length;
        var maxLength = Math.Max(leftBytes.Length, rightBytes.Length);
        for (var index = 0; index < maxLength; index++)
        {
            var leftByte = index < leftBytes.Length ? leftBytes[index] : (byte)0;
            var rightByte = index < rightBytes.Length ? rightBytes[index] : (byte)0;
            difference |= leftByte ^ rightByte;
        }
        return difference == 0;
    }

    private static void addOptionalParameter(ICollection<KeyValuePair<string, string>> parameters, string key, string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) { parameters.Add(pair(key, value)); }
    }

    private static KeyValuePair<string, string> pair(string key, string value)
    {
        return new KeyValuePair<string, string>(key, value);
    }

    private void throwIfDisposed()
    {
        if (this.disposed) { throw new ObjectDisposedException(GetType().FullName); }
    }

    /// <summary>
    /// Repeated calls return early, and the HttpClient is disposed only when this instance created
    /// it.
    /// </summary>
    public void Dispose()
    {
        if (this.disposed) { return; }

        this.disposed = true;
        if (this.ownsHttpClient) { this.httpClient.Dispose(); }
    }
}
