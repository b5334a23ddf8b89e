using System;
using System.Collections.Generic;
using NorleRio.Stubs;
using Xunit;

namespace NorleRio.Tests
{
    /// <summary>Starts the cloud stand-in (stubs/CloudStandIn) on this machine and points the client at it.</summary>
    public class CloudFixture : IDisposable
    {
        public CloudFixture()
        {
            Environment.SetEnvironmentVariable("NORLERIO_SERVER_URL", "http://127.0.0.1:5091");
            CloudStandIn.Start("http://127.0.0.1:5091/");
            // Removes any saved session so that LoadAuth only returns what these tests log in
            // with.
            CryptoLicense.ClearAuth();
        }

        public void Dispose() { CloudStandIn.Stop(); }
    }

    /// <summary>
    /// Tests in this collection share one CloudFixture instance, and xUnit does not run them in
    /// parallel with one another.
    /// </summary>
    [CollectionDefinition("cloud")]
    public class CloudCollection : ICollectionFixture<CloudFixture> { }

    [Collection("cloud")]
    public class CloudTests
    {
        [Fact]
        public void AccountRegistersLogsInAndNamesItself()
        {
            // A fresh name, "u" plus ten hex digits, keeps the first Register from meeting an
            // account left by another run.
            string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            AuthSession s;
            string err;
            Assert.True(CryptoLicense.Register(user, "pw123456", out s, out err), err);
            // Registering a taken name fails even with a different password.
            Assert.False(CryptoLicense.Register(user, "other", out s, out err));
            Assert.False(CryptoLicense.Login(user, "wrong", out s, out err));
            Assert.True(CryptoLicense.Login(user, "pw123456", out s, out err), err);
            Assert.Equal(user, CryptoLicense.LoadAuth().Username);

            AuthSession named;
            // Characters 1 to 8 of the user name give "n" plus eight hex digits.
            string nick = "n" + user.Substring(1, 8);
            Assert.True(CryptoLicense.SetNickname(user, nick, out named, out err), err);
            Assert.True(named.NicknameLocked);
            // Once a nickname is set it is locked, so a second change is refused.
            Assert.False(CryptoLicense.SetNickname(user, nick + "x", out named, out err));
        }

        // The licence check stays in force: activation is refused and nothing that needs a licence runs.
        [Fact]
        public void LicenceIsRefusedAndTheAgentNeedsOne()
        {
            LicenseInfo lic;
            string msg;
            Assert.False(CryptoLicense.TryActivateOnline("ANY-CODE", out lic, out msg));
            Assert.Null(lic);
            Assert.Null(CryptoLicense.LoadLocalLicense());

            Dictionary<string, object> step;
            string err;
            // With no licence key the agent call fails, and the error mentions VIP.
            Assert.False(CryptoLicense.AgentStep(null, "game", "game.exe", "hi", null, out step, out err));
            Assert.Contains("VIP", err);
            // An invented key is refused as well.
            Assert.False(CryptoLicense.AgentStep(null, "game", "game.exe", "hi", null, out step, out err, "MADE-UP"));
        }

        [Fact]
        public void UpdateCheckReachesTheServer()
        {
            // Blocks on the task; success with no update shows the server answered the check.
            var res = HotUpdater.CheckForUpdateAsync().Result;
            Assert.True(res.Success);
            Assert.False(res.HasUpdate);
        }
    }
}
