/*
 * Tests upload keys created and listed from the CLI, and uploads to a TaasSite run in a temporary
 * folder. The constructor saves the site's address into the options file and deletes any key file,
 * so each test starts without a key. Dispose stops the site, resets the paths through
 * RemoveServiceFolder, writes back the shipped options and deletes the key file again.
 * KeyOperation feeds the console answers that RunKeyOperation reads for the user Alice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using TaasStandIn;
using Xunit;

namespace Scout.Tests
{
    /// <summary>
    /// Upload keys from the CLI and uploads to the replacement of the upload service.
    /// </summary>
    public sealed class UploadTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "scoutplus-taas-" + Guid.NewGuid().ToString("N"));
        private readonly TaasSite site;
        private readonly string options;
        private readonly string shippedOptions;

        public UploadTests()
        {
            this.site = new TaasSite(this.folder, new Dictionary<string, string> { { "Alice", "pw" } }).Start(0);
            ScoutTestSetup.Start(null, "Local");
            this.options = Path.Combine(StaticTouch.DirSettings, GlobalTouch.OptionFileName);
            // The shipped text is kept here so Dispose can restore it after SaveOptionXml
            // overwrites it.
            this.shippedOptions = File.ReadAllText(this.options);
            StaticTouch.GlobalMethods.GConfig.TaasSiteUrl = this.site.Address;
            StaticTouch.GlobalMethods.SaveOptionXml();
            File.Delete(Path.Combine(StaticTouch.DirSettings, ConsoleModeOperations.UploadKeyFileName));
        }

        public void Dispose()
        {
            this.site.Stop();
            Directory.Delete(this.folder, true);
            ScoutTestSetup.RemoveServiceFolder();
            File.WriteAllText(this.options, this.shippedOptions);
            File.Delete(Path.Combine(StaticTouch.DirSettings, ConsoleModeOperations.UploadKeyFileName));
        }

        [Fact]
        public void AKeyIsCreatedListedAndUsedForAnUpload()
        {
            // The answers are the password and then the reply to the terms. Success writes the key
            // file read below.
            Assert.True(KeyOperation(ConsoleParameters.STRKEYCREATE, "pw\nyes\n"));
            string key = File.ReadAllText(Path.Combine(StaticTouch.DirSettings, ConsoleModeOperations.UploadKeyFileName));
            StringWriter listed = new StringWriter();
            // Console output is captured so the listed key can be searched for.
            Console.SetOut(listed);
            Assert.True(KeyOperation(ConsoleParameters.STRKEYGET, "pw\n"));
            Assert.Contains(key, listed.ToString());

            string file = Path.Combine(this.folder, "package.zip");
            byte[] data = new byte[600000];
            new Random(5).NextBytes(data);
            File.WriteAllBytes(file, data);
            // The upload goes through ScoutServiceInterface with the stored key and is compared
            // byte for byte with the file the site received.
            Assert.True(new ScoutServiceInterface().Upload(file));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(this.site.UploadFolder, "Alice", "package.zip")));
        }

        [Theory]
        [InlineData("wrong\n")]
        [InlineData("pw\nno\n")]
        public void AWrongPasswordOrDeclinedTermsSaveNoKey(string answers)
        {
            Assert.False(KeyOperation(ConsoleParameters.STRKEYCREATE, answers));
            Assert.False(File.Exists(Path.Combine(StaticTouch.DirSettings, ConsoleModeOperations.UploadKeyFileName)));
        }

        [Fact]
        public void AnUploadFailsWithoutAKeyAMissingFileOrARefusedKey()
        {
            string file = Path.Combine(this.folder, "small.zip");
            File.WriteAllText(file, "data");
            string keyFile = Path.Combine(StaticTouch.DirSettings, ConsoleModeOperations.UploadKeyFileName);

            // Three failures return null in turn: no key file, a missing upload file, and a key
            // that the site refuses.
            Assert.Null(ConsoleModeOperations.Upload(file));
            File.WriteAllText(keyFile, "no-such-key");
            Assert.Null(ConsoleModeOperations.Upload(Path.Combine(this.folder, "missing.zip")));
            Assert.Null(ConsoleModeOperations.Upload(file));
        }

        [Theory]
        [InlineData(ProxyType.NoProxy, null)]
        [InlineData(ProxyType.UserSetting, "http://proxy.test:8080/")]
        public void TheProxyComesFromTheSettings(ProxyType type, string proxy)
        {
            // Whatever the type, a proxy URI is set, so only the type decides whether the request
            // uses it.
            StaticTouch.GlobalMethods.GConfig.ProxyType = type;
            StaticTouch.GlobalMethods.GConfig.ProxyServer = new Uri("http://proxy.test:8080/");

            HttpWebRequest request = ConsoleModeOperations.GetProxyStrategy().CreateHttpWebRequestWithProperProxy(new Uri("http://upload.test/"));

            // NoProxy gives a request with no proxy. UserSetting routes the request through the
            // configured URI.
            Assert.Equal(proxy, request.Proxy == null ? null : request.Proxy.GetProxy(request.RequestUri).ToString());
        }

        private static bool KeyOperation(string operation, string answers)
        {
            // Each line of the answers is read as one console reply.
            Console.SetIn(new StringReader(answers));
            return ConsoleModeOperations.RunKeyOperation(operation, "Alice");
        }
    }
}
