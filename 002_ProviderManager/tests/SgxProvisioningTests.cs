/*
 * Tests SGX provisioning in two ways. Three cases run the real program against the backend through
 * ProvisioningRun and check the blob file it writes, the status line it prints and how many
 * provider-list GETs the backend logged. The remaining cases drive SgxProvisioner in-process
 * against a blob file at ModuleConstants' path, relative to the test process's working directory.
 * Blob and Write build that file in the same SgxBlobStorage JSON shape the program reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using BCAXInterface;
using Xunit;

namespace ProviderManager.Tests
{
    public class SgxProvisioningTests
    {
        private static SgxPersistentStateBlob Blob(string tokenId, double days)
        {
            // The expiry is written in the current culture. For example, Blob("bankA", 6) gives a
            // date six days from now, formatted by the machine's own culture settings.
            var expiry = DateTime.Now.AddDays(days).ToString(CultureInfo.CurrentCulture);
            return new SgxPersistentStateBlob {TokenId = tokenId, Url = "https://" + tokenId + ".test", Certificate = "", ExpirationDate = expiry};
        }

        private static void Write(string path, params SgxPersistentStateBlob[] blobs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var store = new SgxProvisioner.SgxBlobStorage {SgxBlobList = blobs.ToList()};
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(store));
        }

        [Fact]
        public void ProvisionsOneBlobForEachProvider()
        {
            using (var run = new ProvisioningRun())
            {
                // With --sgx-days 100 the backend stamps each certificate's notAfter 100 days from
                // when it answers. That moment is a little before the asserts run, so the expected
                // expiry falls just under 100 days from now, inside the 99–100 range checked
                // below.
                run.StartBackend("--provider", "bankA=https://a.test", "--provider", "bankB=https://b.test", "--sgx-days", "100");
                run.StartProgram();
                run.WaitFor(() => File.Exists(run.SgxBlob), 30);

                var blobs = new JavaScriptSerializer().Deserialize<SgxProvisioner.SgxBlobStorage>(File.ReadAllText(run.SgxBlob)).SgxBlobList;
                // Assert.Equal compares the sequences in order, so the blobs must follow the order
                // of the --provider arguments.
                Assert.Equal(new[] {"bankA https://a.test", "bankB https://b.test"}, blobs.Select(b => b.TokenId + " " + b.Url));
                Assert.All(blobs, b => Assert.InRange(DateTime.Parse(b.ExpirationDate), DateTime.Now.AddDays(99), DateTime.Now.AddDays(100)));
                Assert.Contains("SGX provisioned True", run.Status());
                // Exactly one provider-list fetch serves both providers.
                Assert.Equal(1, run.BackendLines("GET /providers -> 200"));
            }
        }

        [Fact]
        public void ExistingBlobFileIsUsedWithoutFetching()
        {
            using (var run = new ProvisioningRun())
            {
                // A blob valid for 365 days already exists before the program starts.
                Write(run.SgxBlob, Blob("bankA", 365));
                run.StartBackend("--provider", "bankA=https://a.test");
                run.StartProgram();
                Assert.Contains("SGX provisioned True", run.Status());
                // Counting "GET" rather than the full path proves the program made no
                // provider-list request of any kind. The applet exchange uses POST and is not
                // counted.
                Assert.Equal(0, run.BackendLines("GET"));
            }
        }

        [Fact]
        public void CertificateNearExpiryIsProvisionedAgainOnce()
        {
            using (var run = new ProvisioningRun())
            {
                // bankA is six days from expiry while bankB has a full year. The first status is
                // expected to be False, and a later one True once the blobs have been provisioned
                // again.
                Write(run.SgxBlob, Blob("bankA", 6), Blob("bankB", 365));
                run.StartBackend("--provider", "bankA=https://a.test", "--provider", "bankB=https://b.test");
                run.StartProgram();
                Assert.Contains("SGX provisioned False", run.Status());
                // Each poll calls Status, which writes another line to the program; WaitFor
                // repeats this every 200 ms.
                run.WaitFor(() => run.Status().Contains("SGX provisioned True"), 30);
                // However many times the status was polled, only one fetch may have happened.
                Assert.Equal(1, run.BackendLines("GET /providers -> 200"));
            }
        }

        /// <summary>
        /// The blobs are loaded as the program loads them at start, where an existing file is used
        /// without fetching.
        /// </summary>
        private static SgxProvisioner Load(params SgxPersistentStateBlob[] blobs)
        {
            // This file is shared by all the in-process tests. xUnit runs tests of one class one
            // after another, so each test can safely rewrite or delete the file before using it.
            Write(ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName, blobs);
            var provisioner = new SgxProvisioner("");
            // The returned task is not awaited. The asserts that follow rely on the load from the
            // existing file being finished by the time this call returns.
            provisioner.StartSgxProvisioningAsync();
            return provisioner;
        }

        [Fact]
        public void CertificateValidityIsCheckedAgainstExpiry()
        {
            // A provisioner that has loaded nothing reports an invalid certificate.
            Assert.False(new SgxProvisioner("").isCertificateValid());
            Assert.True(Load(Blob("bankA", 365), Blob("bankB", 1)).isCertificateValid());
            // bankB having expired a day ago turns the result False, even though bankA still has
            // 365 days left. With one day remaining (line above) it is still valid.
            Assert.False(Load(Blob("bankA", 365), Blob("bankB", -1)).isCertificateValid());
        }

        [Fact]
        public void BlobsAreLoadedByIdAndByWebUrl()
        {
            var provisioner = new SgxProvisioner("");
            // Deleting the file makes the first two lookups find nothing, whatever an earlier test
            // left behind.
            if (File.Exists(ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName))
                File.Delete(ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName);
            Assert.False(provisioner.LoadSgxProviderBlobFromId("bankA"));
            Assert.False(provisioner.LoadSgxProviderBlobFromWebUrl("https://bankA.test"));

            Write(ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName, Blob("bankA", 365), Blob("bankB", 365));
            // The same instance that found nothing before now finds bankB, so each lookup reads
            // the file from disk again rather than keeping what it loaded earlier.
            Assert.True(provisioner.LoadSgxProviderBlobFromId("bankB"));
            Assert.Equal("https://bankB.test", provisioner.SgxBlob.Url);
            Assert.False(provisioner.LoadSgxProviderBlobFromId("bankC"));

            Assert.True(provisioner.LoadSgxProviderBlobFromWebUrl("https://bankA.test"));
            Assert.Equal("bankA", provisioner.SgxBlob.TokenId);
            Assert.False(provisioner.LoadSgxProviderBlobFromWebUrl("https://bankC.test"));
        }
    }
}
