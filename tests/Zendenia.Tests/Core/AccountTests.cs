/*
 * Checks account registration and login against the JSON file backend. A second backend and
 * registry are then opened on the same folder to show that the account was written to disk.
 * Registering an existing name with a different address is refused, and a wrong password or an
 * unknown name fails.
 */
using System.IO;
using Xunit;
using Zendenia.Core.Model;
using Zendenia.Core.Persistence;
using Zendenia.Core.Services;

namespace Zendenia.Tests.Core
{
    public class AccountTests
    {
        [Fact]
        public void RegisteredAccountChecksItsPasswordAndSurvivesAReload()
        {
            string dir = Directory.CreateTempSubdirectory("zendenia-acc").FullName;
            var backend = new JsonFileBackend(dir);
            {
                var registry = new PlayerRegistry(backend, new ServerMetaStore(dir, 1L, "test"));
                AuthResult created = registry.RegisterAccount("Volkov", "volkov@example.org", "secret-pass");
                Assert.True(created.Success, created.Error);
                Assert.False(registry.RegisterAccount("Volkov", "other@example.org", "secret-pass").Success);
                Assert.False(registry.CheckCredentials("Volkov", "wrong-pass").Success);
                // The first backend is disposed before a second one opens the same directory,
                // which makes this a real reload.
                backend.Dispose();
            }
            backend = new JsonFileBackend(dir);
            {
                var registry = new PlayerRegistry(backend, new ServerMetaStore(dir, 1L, "test"));
                AuthResult ok = registry.CheckCredentials("Volkov", "secret-pass");
                Assert.True(ok.Success, ok.Error);
                // The record returned on a successful check carries the registered name.
                Assert.Equal("Volkov", ok.Record.Name);
                Assert.False(registry.CheckCredentials("Nobody", "secret-pass").Success);
            }
        }
    }
}
