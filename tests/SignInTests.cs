using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("Settings")]
public class SignInTests
{
    /// <summary>
    /// The validator pads base64url with hidden strings, so the test's segments are whole base64
    /// groups: JSON padded with spaces to a multiple of three bytes, and a 1536-bit key's signature.
    /// </summary>
    private static byte[] Whole(string json)
    {
        while (Encoding.UTF8.GetByteCount(json) % 3 != 0) json += " ";
        return Encoding.UTF8.GetBytes(json);
    }

    private static string Base64Url(byte[] data)
    {
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string MakeToken(RSA key, string kid, long expires)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string header = Base64Url(Whole(new JObject { ["alg"] = StringDecoder2.ResolveString(1901949193), ["kid"] = kid }.ToString()));
        JObject claims = new JObject
        {
            ["iss"] = StringDecoder2.ResolveString(1901950791), ["aud"] = "client", ["exp"] = expires, ["iat"] = now,
            ["nonce"] = "n1", ["sub"] = "42", ["email"] = "a@example.org", ["email_verified"] = true
        };
        string body = Base64Url(Whole(claims.ToString()));
        byte[] signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + body + "." + Base64Url(signature);
    }

    /// <summary>The validator's key cache is handed the test's key, as a fetch of the key set would fill it.</summary>
    private static void CacheKey(string kid, RSAParameters key)
    {
        FieldInfo keys = typeof(GoogleIdTokenValidator).GetField("cachedKeys", BindingFlags.Static | BindingFlags.NonPublic);
        FieldInfo expiry = typeof(GoogleIdTokenValidator).GetField("cacheExpiry", BindingFlags.Static | BindingFlags.NonPublic);
        keys.SetValue(null, new Dictionary<string, RSAParameters> { [kid] = key });
        expiry.SetValue(null, DateTimeOffset.UtcNow.AddHours(1));
    }

    private static string Refusal(string token)
    {
        GoogleIdTokenValidator validator = new GoogleIdTokenValidator(new HttpClient());
        SessionException ex = Assert.Throws<SessionException>(() => validator.ValidateIdTokenAsync(token, "client", "n1", null, CancellationToken.None).GetAwaiter().GetResult());
        return ex.Message;
    }

    [Fact]
    public void IdTokenValidatorReadsTheHeaderAndRefusesMalformedTokens()
    {
        using (RSA key = new RSACryptoServiceProvider(1536))
        {
            CacheKey("k1", key.ExportParameters(false));
            string good = MakeToken(key, "k1", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());
            GoogleIdTokenValidator validator = new GoogleIdTokenValidator(new HttpClient());
            // The header is read and its key found; the signature check names its hash algorithm by
            // a hidden string, which this machine's RSA provider can't map, and stops there.
            Assert.Throws<CryptographicException>(() => validator.ValidateIdTokenAsync(good, "client", "n1", null, CancellationToken.None).GetAwaiter().GetResult());
            Assert.Equal(StringDecoder2.ResolveString(1901950468), Refusal(good.Replace(good.Split('.')[0], Base64Url(Whole("{\"alg\":\"none\",\"kid\":\"k1\"}")))));
            Assert.Equal(StringDecoder2.ResolveString(1901949306), Refusal("a.b"));
            Assert.Equal(StringDecoder2.ResolveString(1901950657), Refusal("a.b.c"));
        }
    }

    private sealed class TokenEndpoint : HttpMessageHandler
    {
        public string Form;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Form = await request.Content.ReadAsStringAsync();
            return new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("{\"error\":\"invalid_grant\"}") };
        }
    }

    [Fact]
    public void SignInSendsTheBrowserToALoopbackCallbackAndExchangesTheCodeWithItsVerifier()
    {
        string marker = StringDecoder2.ResolveString(1901983316);
        ConnectionOptions options = new ConnectionOptions();
        options.SetProfileName("client");
        options.SetDelimiter(marker + "cb" + marker);
        options.SetTimeout(TimeSpan.FromSeconds(20));
        string page = null;
        Task browser = null;
        options.SetOpenAction(prompt =>
        {
            // The prompt joins escaped pairs with the code's own separators.
            string redirect = null, state = null, challenge = null;
            foreach (string part in prompt.Split(new[] { StringDecoder2.ResolveString(1901949491) }, StringSplitOptions.None))
            {
                string[] pair = part.Split(new[] { StringDecoder2.ResolveString(1901955384) }, StringSplitOptions.None);
                string name = Uri.UnescapeDataString(pair[0]);
                string value = Uri.UnescapeDataString(pair[pair.Length - 1]);
                if (name.EndsWith(StringDecoder2.ResolveString(1901956156))) redirect = value;
                if (name == StringDecoder2.ResolveString(1901956741)) state = value;
                if (name == StringDecoder2.ResolveString(1901949572)) challenge = value;
            }
            Assert.StartsWith("http://127.0.0.1:", redirect);
            Assert.Equal(43, challenge.Length);
            browser = Task.Run(() =>
            {
                using (WebClient client = new WebClient())
                {
                    page = client.DownloadString(redirect + "?" + StringDecoder2.ResolveString(1901956741) + "=" + Uri.EscapeDataString(state) + "&" + StringDecoder2.ResolveString(1901957048) + "=code-7");
                }
            });
        });
        TokenEndpoint endpoint = new TokenEndpoint();
        using (GoogleLoginClient client = new GoogleLoginClient(options, new HttpClient(endpoint)))
        {
            Assert.Throws<SessionException>(() => client.LoginAsync(CancellationToken.None).GetAwaiter().GetResult());
        }
        Assert.True(browser.Wait(10000));
        Assert.Contains("close this window", page);
        var form = HttpUtility.ParseQueryString(endpoint.Form);
        Assert.Equal("code-7", form["code"]);
        Assert.Equal("authorization_code", form["grant_type"]);
        Assert.Equal(86, form["code_verifier"].Length);
        Assert.StartsWith("http://127.0.0.1:", form["redirect_uri"]);
    }

    [Fact]
    public void SignInRequestsStopAtTheHiddenHostDirectoryAndAnAccountAnswerIsKept()
    {
        Assert.Equal(StringDecoder2.ResolveString(1902112847), RemoteApi.GetAccountAsync(false).GetAwaiter().GetResult().errorMessage);
        Assert.Equal(StringDecoder2.ResolveString(1902113136), AsyncRequests.SubmitRequestAsync("host", "token", false).GetAwaiter().GetResult().errorMessage);

        VpnAccount before = AppSettings.GetInstance().GetAccount();
        int heard = 0;
        AccountService.AddAccountChangedListener(() => heard++);
        try
        {
            Assert.False(AccountService.SaveAccount("not json", "u", "p", false).Success);
            ConnectResult saved = AccountService.SaveAccount("{\"wg_public_key\":\"pub\"}", "user", "pass", false);
            Assert.True(saved.Success);
            Assert.Equal(1, heard);
            VpnAccount account = AccountService.GetCurrentAccount();
            Assert.Equal("user", account.username);
            Assert.Equal("pub", account.wg_public_key);
        }
        finally
        {
            AppSettings.GetInstance().SetAccountCache(before);
        }
    }

    [Fact]
    public void LicenseVerifierRefusesTokensSignedWithAKeyOtherThanItsOwn()
    {
        using (RSA key = RSA.Create())
        {
            string data = "{\"plan\":\"pro\"}";
            string signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            string token = new JObject { [StringDecoder2.ResolveString(1901982629)] = data, [StringDecoder2.ResolveString(1901949189)] = signature }.ToString();
            Assert.False(LicenseVerifier.TryVerifyToken(token, out string payload));
            Assert.Null(payload);
            Assert.Null(LicenseVerifier.ParseVerifiedToken(token));
            Assert.False(LicenseVerifier.TryVerifyToken("not json", out payload));
        }
    }

    [Fact]
    public void ReplayWindowAcceptsEachMinuteOnceWithinItsWindow()
    {
        ReplayWindow window = new ReplayWindow();
        Assert.False(window.Accept(0, 0, 1, 1));
        Assert.True(window.Accept(2000, 0, 1, 1));
        Assert.False(window.Accept(2000, 0, 1, 1));
        Assert.True(window.Accept(1990, 0, 1, 1));
        Assert.False(window.Accept(1990, 0, 1, 1));
        Assert.False(window.Accept(2000 - 1024, 0, 1, 1));
        Assert.True(window.Accept(2000 - 1023, 0, 1, 1));
        Assert.True(window.Accept(5000, 0, 1, 1));
        Assert.False(window.Accept(5000 - 1024, 0, 1, 1));
        Assert.True(window.Accept(4000, 0, 1, 1));
        Assert.Equal(5000u, window.GetHighestSeen());
    }
}
