/*
 * Tests the shared sign-in pieces: tenant discovery over HTTP, password sign-in, parsing tenant
 * URLs into an environment and a base URL, saving and loading the configuration file, and the
 * session singleton's expiry checks. Discovery and sign-in call a server at a fixed QA address.
 * The failure test starts its own HttpListener on a local port, first answering without the header
 * and then stopping so the port is unreachable. SessionManager.Instance is shared with other
 * tests, so the session test clears it at both ends.
 */
using System.Net;
using Podium.Shared.Config;
using Podium.Shared.Models;
using Podium.Shared.Services;
using Podium.Shared.Services.Auth;
using Xunit;

namespace Podium.Tests.Shared
{
    public class SharedTests
    {
        /// <summary>
        /// Base address used by the discovery and sign-in tests.
        /// </summary>
        private const string PodiumUrl = "http://demo.app-qa.tenanthub.example";

        [Fact]
        public void TenantDiscoveryReadsTheTenantHeader()
        {
            // The tenant id comes from a response header on the discovery call.
            Assert.Equal("demo-tenant-4821", TenantDiscoveryService.GetTenantId(PodiumUrl));
        }

        [Fact]
        public void TenantDiscoveryFailsWithoutHeaderOrServer()
        {
            // Answers a single request with 204 and no headers; ContinueWith runs only once the
            // first request arrives.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18080/");
            listener.Start();
            listener.GetContextAsync().ContinueWith(t => { t.Result.Response.StatusCode = 204; t.Result.Response.Close(); });
            var noHeader = Assert.Throws<Exception>(() => TenantDiscoveryService.GetTenantId("http://127.0.0.1:18080"));
            // Stopping before the second call makes the port refuse connections, which gives the
            // network-error path.
            listener.Stop();
            Assert.Contains("'X-Tenant-Id' header was missing", noHeader.Message);

            var unreachable = Assert.Throws<Exception>(() => TenantDiscoveryService.GetTenantId("http://127.0.0.1:18080"));
            // The message names the full endpoint: the base address plus /api/checker.
            Assert.Contains("network error while calling 'http://127.0.0.1:18080/api/checker'", unreachable.Message);
        }

        [Fact]
        public void SignInGivesTokensExpiryAndTenant()
        {
            var service = new PodiumAuthService(new AppConfig { PodiumUrl = PodiumUrl });
            // The environment comes from the host's app- label, so app-qa gives qa.
            Assert.Equal("qa", service.GetEnvironment());

            var auth = service.Authenticate("anna.berg@demo.example", "Podium-Anna-1");

            Assert.False(string.IsNullOrEmpty(auth.IdToken));
            Assert.False(string.IsNullOrEmpty(auth.RefreshToken));
            Assert.False(auth.IsExpired);
            // The lifetime is 3600 seconds, and a fresh sign-in is not yet expired.
            Assert.Equal(3600, auth.ExpiresIn);
            Assert.Equal("demo-tenant-4821", auth.TenantInfo.TenantId);
            Assert.Equal("user-anna-001", auth.GetUserId());
        }

        [Fact]
        public void SignInRejectsWrongPasswordAndEmptyFields()
        {
            var service = new PodiumAuthService(new AppConfig { PodiumUrl = PodiumUrl });

            var wrong = Assert.Throws<AuthenticationException>(() => service.Authenticate("anna.berg@demo.example", "nope"));
            Assert.Contains("Incorrect password.", wrong.Message);
            // An ArgumentException, not the server's EMAIL_NOT_FOUND, shows that no call was made.
            Assert.Throws<ArgumentException>(() => service.Authenticate(" ", "Podium-Anna-1"));
            // An empty password is rejected the same way.
            Assert.Throws<ArgumentException>(() => service.Authenticate("anna.berg@demo.example", ""));
        }

        /// <summary>
        /// app-dev gives dev, app-qa gives qa and a bare app gives prod. The base URL keeps only
        /// scheme and host, dropping the path and port 8443.
        /// </summary>
        [Theory]
        [InlineData("https://acme.app-dev.tenanthub.example/projects/1", "dev", "https://acme.app-dev.tenanthub.example")]
        [InlineData("acme.app-qa.tenanthub.example", "qa", "https://acme.app-qa.tenanthub.example")]
        [InlineData("https://acme.app.tenanthub.example:8443", "prod", "https://acme.app.tenanthub.example")]
        public void TenantInfoFromPodiumUrls(string url, string environment, string baseUrl)
        {
            var info = TenantInfo.FromUrl(url.Contains("://") ? url : "https://" + url);

            Assert.Equal(environment, info.Environment);
            Assert.Equal(baseUrl, info.BaseUrl);
            // The URL alone gives no tenant id.
            Assert.Null(info.TenantId);
        }

        [Theory]
        [InlineData("https://acme.app-uat.tenanthub.example", "Unknown Podium environment")]
        [InlineData("https://example.org", "Not a Podium URL")]
        public void TenantInfoRejectsOtherHosts(string url, string message)
        {
            // An unknown app- label and a host outside the tenant domain throw with different
            // messages.
            Assert.StartsWith(message, Assert.Throws<ArgumentException>(() => TenantInfo.FromUrl(url)).Message);
        }

        [Fact]
        public void ConfigurationKeepsEveryFieldButThePasswordAndDefaultsWhenMissing()
        {
            // A fresh GUID directory that doesn't exist yet, so SaveToFile has to create it for
            // the reads below to work.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "config.json");
            new AppConfig { PodiumUrl = "https://x.app.tenanthub.example", UserEmail = "a@b.example", UserPassword = "Secret-pw", RememberMe = true }.SaveToFile(path);
            // The plug-in's own config class is saved alongside it, to check that its file also
            // leaves out the password.
            new Podium_AutoCAD.Config.AppConfig { UserPassword = "Secret-pw" }.Save(path + ".plugin");

            var loaded = AppConfig.LoadFromFile(path);
            var missing = AppConfig.LoadFromFile(path + ".missing");

            // Every field survives the round trip except the password, which comes back empty.
            Assert.Equal(("https://x.app.tenanthub.example", "a@b.example", "", true), (loaded.PodiumUrl, loaded.UserEmail, loaded.UserPassword, loaded.RememberMe));
            Assert.DoesNotContain("Secret-pw", File.ReadAllText(path) + File.ReadAllText(path + ".plugin"));
            // A missing file gives the defaults: the QA address, empty email and password, and
            // RememberMe off.
            Assert.Equal(("https://demo.app-qa.tenanthub.example", "", "", false), (missing.PodiumUrl, missing.UserEmail, missing.UserPassword, missing.RememberMe));
        }

        [Fact]
        public void SessionHoldsTheSignInUntilItExpires()
        {
            var session = SessionManager.Instance;
            session.ClearAuth();
            Assert.Equal("Not authenticated. Please login first.", Assert.Throws<InvalidOperationException>(() => session.GetAuth()).Message);

            var auth = new AuthDto { IdToken = "t", ExpiresIn = 3600, TenantInfo = new TenantInfo { TenantId = "x", BaseUrl = "http://b" } };
            session.SetAuth(auth);
            // GetAuth hands back the same instance, and the base URL comes from its tenant info.
            Assert.Same(auth, session.GetAuth());
            Assert.Equal("http://b", session.GetBaseUrl());

            // Backdating the issue time by two hours puts it past the 3600-second lifetime, so
            // GetAuth throws.
            auth.IssuedAtUtc = DateTime.UtcNow.AddHours(-2);
            Assert.Equal("Authentication token has expired. Please login again.", Assert.Throws<InvalidOperationException>(() => session.GetAuth()).Message);
            // Cleared again so the expired sign-in doesn't reach other tests that share the
            // singleton.
            session.ClearAuth();
        }
    }
}
