/*
 * Runs the program as a whole through ProvisioningRun. Each test starts a backend and the program,
 * then watches the applet blob file, the program's log lines and the backend's request log.
 * WaitForNewValue polls the blob until its Value changes, which is how each first or repeated
 * provisioning is detected. Parallel test execution is turned off for the assembly, so runs do not
 * overlap.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProviderManager.Tests
{
    public class AppletProvisioningTests
    {
        private static AppletProvisioner.AppletProviderData Read(ProvisioningRun run)
        {
            // Throws if the blob file is missing or is not JSON of the expected shape.
            return new JavaScriptSerializer().Deserialize<AppletProvisioner.AppletProviderData>(File.ReadAllText(run.AppletBlob));
        }

        /// <summary>
        /// Waits for a blob file whose Value differs from the one given, and returns it.
        /// </summary>
        private static string WaitForNewValue(ProvisioningRun run, string oldValue, int seconds)
        {
            string value = null;
            run.WaitFor(() =>
            {
                // Any failure to read or parse, such as a file that is half-written or not yet
                // created, counts as no value and is polled again.
                try { value = Read(run).Value; } catch (Exception) { value = null; }
                // Passing null as oldValue waits for the first readable value.
                return value != null && value != oldValue;
            }, seconds);
            return value;
        }

        [Fact]
        public void ProvisionsWhenNoBlobExists()
        {
            using (var run = new ProvisioningRun())
            {
                // The applet certificate is given 100 days, which the expiry check below brackets
                // between 99 and 100 days from now.
                run.StartBackend("--applet-days", "100");
                run.StartProgram();
                WaitForNewValue(run, null, 30);

                var blob = Read(run);
                Assert.Equal(new[] {"CupSealedData", "2F6A91C4", "00000000", "03"}, new[] {blob.Key, blob.DeviceInfo, blob.ReservedInfo, blob.SecurityInfo});
                var expiry = DateTime.ParseExact(blob.CertExpInfo, "yyyyMMddHHmmssK", null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                Assert.InRange(expiry, DateTime.UtcNow.AddDays(99), DateTime.UtcNow.AddDays(100));
                Assert.Equal(2, run.BackendLines("POST /provision -> 200"));
                Assert.Contains("applet provisioned True", run.Status());
            }
        }

        [Fact]
        public void CorruptBlobIsProvisionedAgain()
        {
            // Unreadable: provisioned at start.
            using (var run = new ProvisioningRun())
            {
                run.StartBackend();
                // A blob file that is not JSON is provisioned again when the program starts.
                File.WriteAllText(run.AppletBlob, "not json");
                run.StartProgram();
                WaitForNewValue(run, null, 30);
            }

            // Readable, but its sealed data fails the applet's integrity check on the first tick.
            using (var run = new ProvisioningRun())
            {
                run.StartBackend();
                // The blob is well-formed JSON with a base64 Value, but the applet refuses it, so
                // the corruption is logged once and provisioning follows.
                var corrupt = Convert.ToBase64String(new byte[200]);
                File.WriteAllText(run.AppletBlob, "{\"Key\":\"CupSealedData\",\"Value\":\"" + corrupt + "\",\"DeviceInfo\":\"2F6A91C4\"}");
                run.StartProgram();
                run.WaitFor(() => run.Lines("Applet sealed data is corrupt") == 1, 30);
                WaitForNewValue(run, corrupt, 30);
            }
        }

        [Fact]
        public void CertificateNearExpiryIsProvisionedAgain()
        {
            using (var run = new ProvisioningRun())
            {
                // Ten days counts as expiring soon, so the first provisioning is followed by a
                // second one.
                run.StartBackend("--applet-days", "10");
                run.StartProgram();
                var first = WaitForNewValue(run, null, 30);
                WaitForNewValue(run, first, 30);
                Assert.Equal(1, run.Lines("Applet certificate expiring soon"));
            }
        }

        /// <summary>
        /// An issuer certificate near expiry is provisioned again only on the weekday that the
        /// device info picks, and not when the blob file was written that day.
        /// </summary>
        [Fact]
        public void IssuerCertificateNearExpiryIsProvisionedAgainOnItsWeekday()
        {
            using (var run = new ProvisioningRun())
            {
                run.StartBackend("--issuer-days", "10");
                run.StartProgram();
                WaitForNewValue(run, null, 30);
                // Each phase rewrites the blob while the program is stopped, then restarts the
                // program to watch one round of checks.
                run.StopProgram();
                var blob = Read(run);

                // Another weekday: nothing to do.
                WriteForWeekday(run, blob, 1);
                run.StartProgram();
                run.WaitFor(() => run.Lines("Applet provisioning/reprovisioning not needed") == 1, 30);
                run.StopProgram();
                Assert.Equal(1, run.Lines("Server certificate expired or expiring"));

                // Its weekday, with the file last written the day before: provisioned again.
                WriteForWeekday(run, blob, 0);
                run.StartProgram();
                WaitForNewValue(run, blob.Value, 30);
                Assert.Equal(1, run.Lines("Applet has not been provisioned today, reprovisioning is allowed"));
                run.StopProgram();

                // Without device info the weekday rule throws; the checks still go on.
                blob.DeviceInfo = null;
                File.WriteAllText(run.AppletBlob, new JavaScriptSerializer().Serialize(blob));
                run.StartProgram();
                // A second "not needed" line, after the one from the other-weekday phase, shows
                // that the round completes without device info.
                run.WaitFor(() => run.Lines("Applet provisioning/reprovisioning not needed") == 2, 45);
            }
        }

        private static void WriteForWeekday(ProvisioningRun run, AppletProvisioner.AppletProviderData blob, int daysFromToday)
        {
            // The first device-info byte is set to the weekday number in two hex digits; on Friday
            // (5) with daysFromToday 1, (5+1)%7 = 6 gives 06000000.
            blob.DeviceInfo = (((int) DateTime.Now.DayOfWeek + daysFromToday) % 7).ToString("X2") + "000000";
            File.WriteAllText(run.AppletBlob, new JavaScriptSerializer().Serialize(blob));
            // Backdates the file by a day so that it does not count as written today.
            File.SetLastWriteTime(run.AppletBlob, DateTime.Now.AddDays(-1));
        }

        [Fact]
        public void BlobDeletedOrRenamedWhileRunningIsProvisionedAgain()
        {
            using (var run = new ProvisioningRun())
            {
                run.StartBackend();
                run.StartProgram();
                var value = WaitForNewValue(run, null, 30);
                // Waits until a watcher is reported, so that the delete below happens while the
                // file is watched.
                run.WaitFor(() => run.Lines("file watcher will be watching") == 1, 30);

                // Deleting the blob leads to a new provisioning and a second watcher.
                File.Delete(run.AppletBlob);
                value = WaitForNewValue(run, value, 30);
                run.WaitFor(() => run.Lines("file watcher will be watching") == 2, 30);

                // Renaming the blob away also leads to provisioning again.
                File.Move(run.AppletBlob, run.AppletBlob + ".old");
                WaitForNewValue(run, value, 30);
                // Six matches three provisionings at the two requests each that
                // ProvisionsWhenNoBlobExists sees for one.
                Assert.Equal(6, run.BackendLines("POST /provision -> 200"));
            }
        }

        [Fact]
        public void BackendAbsentIsRetriedUntilItIsUp()
        {
            using (var run = new ProvisioningRun())
            {
                // Started with no backend, the program logs the failure and writes no blob.
                run.StartProgram();
                run.WaitFor(() => run.Lines("ISA Backend FAILED to return S2") == 1, 30);
                Assert.Contains("applet provisioned False, SGX provisioned False", run.Status());
                Assert.False(File.Exists(run.AppletBlob));

                // Once the backend is up, both blob files appear without restarting the program.
                run.StartBackend("--provider", "bankA=https://a.test");
                WaitForNewValue(run, null, 30);
                run.Status();
                run.WaitFor(() => File.Exists(run.SgxBlob), 30);
                Assert.Contains("applet provisioned True, SGX provisioned True", run.Status());
            }
        }
    }
}
