using System;
using System.Text;
using System.IO;
using System.Timers;
using System.Threading;
using log4net;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using System.Threading.Tasks;


namespace ProviderManager
{
    /// <summary>
    /// Provisions the payment applet by a four-message exchange with the backend, caches the sealed
    /// result as JSON in the blob directory, and re-provisions when the cache is missing, corrupt
    /// or its certificates are near expiry.
    /// </summary>
    internal class AppletProvisioner
    {
        /// <summary>
        /// Shape of the JSON posted to and returned by the backend; member names are lower case
        /// because the serializer uses them as the JSON keys.
        /// </summary>
        private class SigmaInfo 
        {
            public string sessionid { get; set; }
            public int sessionstate { get; set; }
            public string data { get; set; }
        }

        /// <summary>
        /// On-disk form of the provisioning result; Value holds the sealed data as Base64 and the
        /// other strings are the ASCII fields read from it.
        /// </summary>
        public class AppletProviderData
        {
            const string CUP_KEY_NAME = "CupSealedData";

            public AppletProviderData()
            {
                Key = CUP_KEY_NAME;
            }

            public string Key { get; set; }

            public string Value { get; set; }
            public string DeviceInfo { get; set; }
            public string ReservedInfo { get; set; }
            public string SecurityInfo { get; set; }
            public string CertExpInfo { get; set; }
        }        

        /// <summary>
        /// Raw sealed bytes; the issuer check reads fixed offsets from it, so it has to be the
        /// exact buffer the applet returned.
        /// </summary>
        public byte[] SealedData { get; private set; }

        public AppletProviderData AppletBlob { get; private set; }

        /// <summary>
        /// Compared against a difference in whole seconds, so it is kept in seconds: 60 * 60 * 24 *
        /// 30 = 2592000.
        /// </summary>
        private const long AppletCertExpirationThreshold = 2592000; // 30 days, 60 sec/min * 60 min/hr * 24 hr/day * 30 day = 2592000

        /// <summary>
        /// Unlike the applet threshold this one is in days, because it is passed to
        /// DateTime.AddDays.
        /// </summary>
        private const int IssuerCertExpirationThreshold = 30;       // 30 days

        private readonly string m_RestEndPoint;
        /// <summary>
        /// Read by the timer callback and written by the provisioning task, so it only keeps a
        /// second run from starting on a timer tick; the file watcher and startup paths do not
        /// check it.
        /// </summary>
        private bool m_IsBusyProvisioning;
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AppletProvisioner));
        private System.Timers.Timer   m_AppletProvisioningTimer;
        /// <summary>
        /// 15 seconds between checks while provisioning is still needed; 600000 ms (10 minutes)
        /// once it is not.
        /// </summary>
        const int ProvisioningTimerIntervalAggressive = 15 * 1000;
        const int   ProvisioningTimerIntervalNormal = 600000;
        private bool m_BlobIntegrityVerified = false;
        private          System.IO.FileSystemWatcher m_AppletBlobFileWatcher;
        /// <summary>
        /// Counts consecutive 10-minute ticks with nothing to do; the issuer check runs when this
        /// count mod 6 is 5.
        /// </summary>
        int m_ProvisioningTimerNormalScheduleElapses = 0;
              
        /// <summary>
        /// The timer is one-shot (AutoReset false), so every branch of the callback has to call
        /// Start again or the checks stop for good.
        /// </summary>
        public AppletProvisioner(string endpoint)        
        {
            m_RestEndPoint = endpoint;

            m_AppletProvisioningTimer = new System.Timers.Timer();
            m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalAggressive;
            m_AppletProvisioningTimer.AutoReset = false;
            m_AppletProvisioningTimer.Elapsed += new ElapsedEventHandler(AppletProvisioningTimer_Elapsed);
            m_AppletProvisioningTimer.Start();

            // Setup runs on a worker thread so that the directory, watcher and disk read do not
            // block the caller; the first timer tick can fire before this finishes.
            Task.Factory.StartNew(() =>
               {
                   try
                   {
                       m_AppletBlobFileWatcher = new System.IO.FileSystemWatcher();
                       System.IO.Directory.CreateDirectory(ModuleConstants.BlobDirectory);
                       m_AppletBlobFileWatcher.Path = ModuleConstants.BlobDirectory;
                       m_AppletBlobFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
                                                                 NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                       m_AppletBlobFileWatcher.Filter = "*.blob";
                       // The watcher stays off until the first check finds nothing to do, so
                       // writes made by provisioning here do not trigger events.
                       m_AppletBlobFileWatcher.EnableRaisingEvents = false;
                       m_AppletBlobFileWatcher.Changed += new FileSystemEventHandler(FileWatcher_OnChanged);
                       m_AppletBlobFileWatcher.Deleted += new FileSystemEventHandler(FileWatcher_OnChanged);
                       m_AppletBlobFileWatcher.Renamed += new RenamedEventHandler(FileWatcher_OnRenamed);


                       // When a readable blob is found, no provisioning starts here; the first
                       // timer tick checks integrity and expiry.
                       if (!ReadProvisionBlob())
                       {
                           m_Log.Warn("Applet blob is not available");

                           StartProvisioningAsync();
                       }
                   }
                   catch (Exception e)
                   {
                       m_Log.Error("Exception caught by AppletProvisioner", e);
                   }
               }
            );
        }

        //  Call the provisioning function from this routine every m_timerExpInterval
        private void  AppletProvisioningTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A check that throws, such as on a cached blob without device info or expiry date,
            // still restarts the one-shot timer so that the checks go on.
            try
            {
                // A run is already going, so this tick only reschedules and keeps the current
                // interval.
                if (m_IsBusyProvisioning)
                {
                    m_AppletProvisioningTimer.Start();      // run this routine once again in m_timerExpInterval
                    m_Log.Debug("Check for applet provisioning progress in " + m_AppletProvisioningTimer.Interval / 1000 + " seconds");
                }
                // Not busy.  Is provisioning needed?
                else if (!ProvisioningNeeded())
                {
                    m_Log.Debug("Applet provisioning/reprovisioning not needed");

                    // The count only grows on ticks that were already at the normal interval; the
                    // first tick after aggressive mode sets the interval and resets the count to 0.
                    if (m_AppletProvisioningTimer.Interval == ProvisioningTimerIntervalNormal)
                        m_ProvisioningTimerNormalScheduleElapses++;
                    else
                    {
                        m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalNormal;
                        m_ProvisioningTimerNormalScheduleElapses = 0;
                    }

                    m_AppletProvisioningTimer.Start();      // run this routine once again in m_timerExpInterval

                    // Turn on file watcher if it is off.  These lines need to be here again in case the external pay app re-writes the file.
                    if (m_AppletBlobFileWatcher.EnableRaisingEvents == false)
                    {
                        m_Log.Debug("Applet blob file watcher will be watching from now on..!");
                        m_AppletBlobFileWatcher.EnableRaisingEvents = true;     // start watching file system for changes
                    }
                }
                else    // Provisioning was needed - either we need/want to provision or re-provision
                {
                    // Turn off file watcher to ignore file activities caused by this provisioning code
                    m_AppletBlobFileWatcher.EnableRaisingEvents = false;

                    // More aggressive checking intervals while provisioning/reprovisioning is still needed
                    m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalAggressive;
                    // Resetting the count here delays the next issuer check to the sixth normal tick
                    // after recovery.
                    m_ProvisioningTimerNormalScheduleElapses = 0;
                    m_AppletProvisioningTimer.Start();    // run this routine once again in m_timerExpInterval

                    // Without a network only the aggressive reschedule happens, and the need is
                    // checked again in 15 seconds.
                    if (SecurePayOrchestrator.IsNetworkAlive())
                    {
                        m_Log.Debug("Start applet provisioning");

                        StartProvisioningAsync();             
                    }
                    else
                    {
                        m_Log.Debug("Check for provisioning/reprovisioning in " + m_AppletProvisioningTimer.Interval / 1000 + " seconds");
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Oops..!", ex);
                m_AppletProvisioningTimer.Start();
            }
        }
 
        /// <summary>
        /// Fires for any *.blob file in the directory; only the applet blob name is acted on.
        /// </summary>
        private void FileWatcher_OnChanged(object source, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Changed || e.ChangeType == WatcherChangeTypes.Deleted)
            {
                if (e.Name == ModuleConstants.AppletBlobFileName)
                {
                    m_Log.Warn("AppletBlob file has been changed");

                    // Dropping the cached object makes ProvisioningNeeded report missing until the
                    // next write restores it.
                    RemoveCachedBlob();         // lazy removal will force reload of blob for next access

                    // The timer is stopped so that it does not fire in the middle of the forced
                    // provisioning and interval change.
                    m_AppletProvisioningTimer.Stop();
                    // Reprovisioning has not stopped.  This is a rare condition probably caused by a click of the Reset button.
                    // File watcher is turned off while this code is doing reprovisioining.  
                    // Since the WriteProvisionBlob() is writing its stuff after reprovisioning is done, this will received the unnecessary event to stop reprovisioning.
                    StartProvisioningAsync();
                    // Restore after forced provision
                    m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalAggressive;
                    m_AppletProvisioningTimer.Start();

                    // The watcher is turned off so the write at the end of provisioning is not
                    // seen as an outside change; the timer turns it on again once nothing is
                    // needed.
                    m_AppletBlobFileWatcher.EnableRaisingEvents = false;     // stop watching file system for changes
                }
            }
        }

        /// <summary>
        /// A rename away from the applet blob name counts as losing the file; a rename onto that
        /// name is not acted on.
        /// </summary>
        private void FileWatcher_OnRenamed(object source, RenamedEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Renamed && e.OldName == ModuleConstants.AppletBlobFileName)
            {
                m_Log.Warn("AppletBlob file has been changed");

                RemoveCachedBlob();         // lazy removal will force reload of blob for next access

                m_AppletProvisioningTimer.Stop();
                // Reprovisioning has not stopped.  This is a rare condition probably caused by a click of the Reset button.
                // File watcher is turned off while this code is doing reprovisioining.  
                // Since the WriteProvisionBlob() is writing its stuff after reprovisioning is done, this will received the unnecessary event to stop reprovisioning.
                StartProvisioningAsync();
                // Restore after forced provision
                m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalAggressive;
                m_AppletProvisioningTimer.Start();

                m_AppletBlobFileWatcher.EnableRaisingEvents = false;     // stop watching file system for changes
            }
        }

        /// <summary>
        /// Returns true when re-provisioning is needed. A failed init or session returns false and
        /// leaves m_BlobIntegrityVerified unset, so the check is tried again on the next tick.
        /// </summary>
        private bool CheckBlobIntegrityAndAppletCertExpiration()  // Applet Sealed Data integrity check and applet cert expiration check
        {
            try
            {
                if (!PaymentAppletWrapper.PaymentAppletInit())
                {
                    m_Log.Error("Applet init has FAILED");
                    return false;
                }
            }
            catch (Exception e)
            {
                m_Log.Error("Applet Initialization Exception", e);
                return false;
            }

            IntPtr appletSessionHandle = IntPtr.Zero;
            IntPtr INVALID_SESSION = IntPtr.Zero;
            bool   reprovisionNeeded = false;
            try
            {
                appletSessionHandle = PaymentAppletWrapper.PaymentAppletOpenSession();

                if (appletSessionHandle == INVALID_SESSION)
                {
                    m_Log.Error("Session Handle for Payment Applet FAILED");
                    return false;
                }

                // do integrity check and extract cert expiration date from applet if sealed data
                byte[] certExpInBytes = PaymentAppletWrapper.GetCertExpirationDate(appletSessionHandle, SealedData);
                // A null result means the applet rejected the sealed data, so it is treated as
                // corrupt.
                if (certExpInBytes != null)
                {
                    // get the certificate expiration date
                    m_Log.Debug("Applet sealed data is intact, now checking if its certificate is near expiration.");

                    string appletExpirationDate = System.Text.Encoding.ASCII.GetString(certExpInBytes);     // output in YYMMDDHHmmSS format
                    // The applet gives a two-digit year; with "20" in front, "251231235959Z"
                    // becomes "20251231235959Z".
                    appletExpirationDate = "20" + appletExpirationDate;                                     // assume the century and millennium to be 21st century

                    // The K specifier takes the trailing zone marker, and AdjustToUniversal makes
                    // the result UTC, so it can be compared with UtcNow.
                    DateTime  appletExpiration = DateTime.ParseExact(appletExpirationDate, "yyyyMMddHHmmssK", null, System.Globalization.DateTimeStyles.AdjustToUniversal);

                    // Both sides are in whole seconds so the difference can be compared with the
                    // threshold in seconds.
                    long appletExpTicksSeconds = appletExpiration.Ticks / TimeSpan.TicksPerSecond;
                    long currentUtcTicksSeconds = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

                    if (currentUtcTicksSeconds > appletExpTicksSeconds)
                    {
                        m_Log.Warn("Applet certificate expired, kicking off re-provisioning");

                        reprovisionNeeded = true;
                        // Delete the file to clear all the date in ISA in the future. If this deletion fails, 
                        // then at least this method is broken because this method is not handling the exception conditions.
                        File.Delete(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName);                       
                        RemoveCachedBlob();
                    }
                    else if (appletExpTicksSeconds - currentUtcTicksSeconds <= AppletCertExpirationThreshold)  // expiring soon
                    {
                        m_Log.Warn("Applet certificate expiring soon, kicking off re-provisioning");

                        reprovisionNeeded = true;
                        // Don't delete the cache file.  This renewal is more of a pro-active approach so as not to let the certificate expire in the field.  Keep the old certificate until replaced.
                    }
                    else
                    {
                        m_Log.Debug("Applet certificate is not expiring anytime soon");
                    }
                }
                else    // Sealed data is NOT intact, which will lead to ProcessPaymentRequest failure
                {
                    m_Log.Warn("Applet sealed data is corrupt, kicking off re-provisioning");

                    reprovisionNeeded = true;
                    // Delete the file to clear all the date in ISA in the future. If this deletion fails, 
                    // then at least this method is broken because this method is not handling the exception conditions.
                    File.Delete(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName);
                    RemoveCachedBlob();
                }

                // Set even when the data was found corrupt or expired; later ticks then see a null
                // AppletBlob and take the missing-blob path first.
                m_BlobIntegrityVerified = true;         // integrity verification has been done for the blob in memory.
            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
            }
            finally
            {
                if (appletSessionHandle != INVALID_SESSION)
                    PaymentAppletWrapper.PaymentAppletCloseSession(appletSessionHandle);
            }
            // An exception inside the try leaves this false, so a failed check does not on its own
            // start provisioning.
            return reprovisionNeeded;
        }

        /// <summary>
        /// Same expiry rule as the integrity check, but it uses the cached CertExpInfo, which
        /// already has the "20" prefix, so the applet is not called.
        /// </summary>
        private bool CheckAppletCertificateExpiration()
        {
            // get the certificate expiration date
            bool reprovisionNeeded = false;

            // Throws when CertExpInfo is null (when provisioning got no expiry date) or badly
            // formed; nothing in this method catches it.
            DateTime appletExpiration = DateTime.ParseExact(AppletBlob.CertExpInfo, "yyyyMMddHHmmssK", null, System.Globalization.DateTimeStyles.AdjustToUniversal);

            long appletExpTicksSeconds = appletExpiration.Ticks / TimeSpan.TicksPerSecond;
            long currentUtcTicksSeconds = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

            if (currentUtcTicksSeconds > appletExpTicksSeconds)
            {
                m_Log.Warn("Applet certificate expired at " + AppletBlob.CertExpInfo + ", kicking off re-provisioning");

                reprovisionNeeded = true;
                // The timer starts the provisioning, so the deletion below must not reach the file
                // watcher as well.
                m_AppletBlobFileWatcher.EnableRaisingEvents = false;     // stop watching file system for changes
                // Delete the file to clear all the date in ISA in the future. If this deletion fails, 
                // then at least this method is broken because this method is not handling the exception conditions.
                File.Delete(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName);
                RemoveCachedBlob();
            }
            else if (appletExpTicksSeconds - currentUtcTicksSeconds <= AppletCertExpirationThreshold)  // expiring soon
            {
                m_Log.Warn("Applet certificate expiring soon at " + AppletBlob.CertExpInfo + ", kicking off re-provisioning");

                reprovisionNeeded = true;
                // Don't delete the cache file.  This renewal is more of a proactive approach so as not to let the certificate expire in the filed.  Keep the old certificate until replaced.
            }
            else
            {
                m_Log.Debug("Applet certificate is not expiring anytime soon, cert expires at " + AppletBlob.CertExpInfo);
            }

            return reprovisionNeeded;
        }
        
        /// <summary>
        /// Finds the issuer certificate inside the sealed data from fixed offsets and reports
        /// whether it is within 30 days of expiry, with re-provisioning spread over the days of the
        /// week.
        /// </summary>
        private bool CheckIssuerCertificateExpiration()
        {
            // get the certificate expiration date
            bool reprovisionNeeded = false;
            // Length fields are read as little-endian Int32 on x86/x64: key info at 8, the two tag
            // lengths at 48 and 52, certificate length at 56.
            int    keyInfoLen = BitConverter.ToInt32(SealedData, 8);
            int    tagCreditLen = BitConverter.ToInt32(SealedData, 48); 
            int    tagDebitLen = BitConverter.ToInt32(SealedData, 52);

            // The certificate follows an 80-byte header, the key info, the credit tag stored twice
            // and the debit tag; for example, with lengths 100, 16 and 16 it starts at 80 + 100 +
            // 32 + 16 = 228.
            int    certPos = 80 + keyInfoLen + tagCreditLen * 2 + tagDebitLen;
            int    certLen = BitConverter.ToInt32(SealedData, 56);
            byte[] serverCert = new byte[certLen];
            Array.Copy(SealedData, certPos, serverCert, 0, certLen);
            string cerificateExpiration = new System.Security.Cryptography.X509Certificates.X509Certificate(serverCert).GetExpirationDateString();

            // Get current date and add day being defined.  Then compare dates.
            DateTime certExpiration = DateTime.Parse(cerificateExpiration);
            DateTime currentLocalTime = DateTime.Now;

            if (currentLocalTime.AddDays(IssuerCertExpirationThreshold) > certExpiration)
            {
                m_Log.Warn("Server certificate expired or expiring at " + cerificateExpiration);

                // The first two characters of DeviceInfo are read as hex and taken mod 7 to spread
                // machines across weekdays, so for "2F" that is 47 % 7 = 5 (Friday). DayOfWeek
                // counts Sunday as 0.
                int provisioningDayOfWeek = Convert.ToInt32(AppletBlob.DeviceInfo.Substring(0, 2), 16) % 7;
                m_Log.Debug("This computer is scheduled to reprovision on this weekday: " + provisioningDayOfWeek);

                currentLocalTime = DateTime.Now;
                if ((int)currentLocalTime.DayOfWeek == provisioningDayOfWeek)
                {
                    // At most one re-provision a day: a blob file already written today blocks
                    // another run.
                    if (File.GetLastWriteTime(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName).Date == DateTime.Today)
                    {
                        m_Log.Debug("Applet has already been provisioned at least once today, so no more reprovisionings today");
                    }
                    else
                    {
                        m_Log.Debug("Applet has not been provisioned today, reprovisioning is allowed");
                        reprovisionNeeded = true;
                        // Don't delete the cache file.  This renewal is more of a pro-active approach so as not to let the certificate expire in the field.  Keep the old certificate until replaced.
                    }
                }
            }
            else
            {
                m_Log.Debug("Server certificate is not expiring anytime soon, cert expires at " + cerificateExpiration);
            }

            return reprovisionNeeded;
        }

        /// <summary>
        /// Returns true when the blob is missing, its integrity or applet certificate check fails,
        /// or the issuer certificate is due for renewal.
        /// </summary>
        private bool ProvisioningNeeded()
        {
            if (AppletBlob == null)
            {
                m_Log.Warn("Applet blob is missing");

                return true;
            }

            // Check sealed data integrity only when applet munger has started or TPM/motherboard has changed (the blob in memory is null)
            if (m_BlobIntegrityVerified == false)
            {
                if (CheckBlobIntegrityAndAppletCertExpiration())
                    return true;

                return CheckIssuerCertificateExpiration();
            }
            else
            { 
                // only needs to check applet cert expiration starting from the 2nd provisioning cycle since the integrity of blob in memory has already been verified
                if (CheckAppletCertificateExpiration())
                {
                    return true;
                }

                // check issuer cert expiration every 6th 10-min timer schedule (every 1st hour after the background munger has started or TPM/motherboard has changed)
                if (m_ProvisioningTimerNormalScheduleElapses % 6 == 5)
                    return CheckIssuerCertificateExpiration();
            }

            return false;
        }

        /// <summary>
        /// Init runs on the caller's thread; the exchange itself runs on a worker. The caller gets
        /// no result, and success is seen only when AppletBlob is set.
        /// </summary>
        private void StartProvisioningAsync()
        {

            try
            {
                if (!PaymentAppletWrapper.PaymentAppletInit())
                {
                    m_Log.Error("Applet init has FAILED");
                    return;
                }
            }
            catch (Exception e)
            {
                m_Log.Error("Applet Initialization Exception", e);
                return;
            }



            // StartNew with an async lambda returns a Task of Task, and nothing waits on it; all
            // failures are logged inside the lambda.
            Task.Factory.StartNew
            (
                async () =>
            {
                IntPtr appletSessionHandle = IntPtr.Zero;
                IntPtr INVALID_SESSION = IntPtr.Zero;
                try
                {
                    // Set only inside the worker, so a tick that arrives before the worker starts
                    // can still begin a second run.
                    m_IsBusyProvisioning = true;

                    m_Log.Debug("Do Sigma EPID Init");

                    if (PaymentAppletWrapper.ProvisionEpid() != 0)
                    {
                        m_Log.Error("Provision Epid FAILED - Can't Proceed.");
                        return;
                    }

                    appletSessionHandle = PaymentAppletWrapper.PaymentAppletOpenSession();

                    if (appletSessionHandle == INVALID_SESSION)
                    {
                        m_Log.Error("Session Handle for Payment Applet FAILED");
                        return;
                    }

                    m_Log.Debug("Applet Initialization Succeeded - Now Let's go get S1");

                    var s1Data = PaymentAppletWrapper.GetS1(appletSessionHandle);
                    if (s1Data == null)
                    {
                        m_Log.Error("PaymentAppletWrapper FAILED to get S1");
                        return;
                    }

                    m_Log.Debug(string.Format("We got the S1 from Applet with length: {0} - Now send S1 data to ISA Backend to get S2 ",s1Data.Length));

                    SigmaInfo sigma = new SigmaInfo();
                    // State 1 carries S1, and state 3 carries M3 in the same session.
                    sigma.sessionstate = 1;
                    sigma.data = Convert.ToBase64String(s1Data);

                    // PostDataToBackEnd copies the backend's sessionid into sigma, so the M3 post
                    // reuses the session opened by this one.
                    var s2Data =  await PostDataToBackEnd(sigma);
                    if (s2Data == null)
                    {
                        m_Log.Error("ISA Backend FAILED to return S2");
                        return;
                    }

                    m_Log.Debug(string.Format("We got the S2 from Backend with length : {0} - Send S2 data to Applet and getback m3Data",s2Data.Length));

                    var m3Data = PaymentAppletWrapper.ProcessS2GetM3(appletSessionHandle, s2Data);
                    if (m3Data == null)
                    {
                        m_Log.Error("PaymentAppletWrapper FAILED to get M3");
                        return;
                    }

                    m_Log.Debug(string.Format("We got the m3Data with length : {0} - Send this m3Data to ISA Backend to get M4",m3Data.Length));

                    sigma.sessionstate = 3;
                    sigma.data = Convert.ToBase64String(m3Data);

                     var m4Data = await PostDataToBackEnd(sigma);
                    if (m4Data == null)
                    {
                        m_Log.Error("ISA Backend FAILED to return M4");
                        return;
                    }
                    m_Log.Debug(string.Format("We got the m4Data from Backend with length : {0} - Proicess this m4Data to get Sealed Provider Data", m4Data.Length));

                    // SealedData is replaced only once the result is checked, so a failed result
                    // keeps the sealed data of the blob that may still be cached.
                    var sealedData = PaymentAppletWrapper.ProcessM4ReturnSealedData(appletSessionHandle, m4Data);
                    if (sealedData == null || sealedData.Length == 0)
                    {
                        m_Log.Error("PaymentAppletWrapper FAILED to get SealedData");
                        return;
                    }
                    SealedData = sealedData;

                    m_Log.Debug("We got the SealedData. Woohoo!");
                        AppletProviderData prvData = new AppletProviderData();
                        prvData.Value = Convert.ToBase64String(SealedData);

                    // get device info, the result will be 16 byte = 8 deviceInfo (if PTT is used we replace this with PTT ID) + 8 reservedInfo
                    var deviceInfoInBytes = PaymentAppletWrapper.GetDeviceInfo(appletSessionHandle, SealedData);

                    // get device security level
                    var deviceSecurityLevel = PaymentAppletWrapper.GetSecurityLevel(appletSessionHandle, SealedData);

                    // get device sealed data expiration date
                    var expirationDateInString = PaymentAppletWrapper.GetCertExpirationDate(appletSessionHandle, SealedData);

                    if (deviceInfoInBytes != null)
                    {
                        string deviceInfo = System.Text.Encoding.ASCII.GetString(deviceInfoInBytes);
                        // The ASCII result is split into two equal halves, device info first and
                        // reserved info second; with an odd length the last character is dropped.
                        int halfLength = deviceInfo.Length / 2;

                        prvData.DeviceInfo = deviceInfo.Substring(0, halfLength);
                        prvData.ReservedInfo = deviceInfo.Substring(halfLength, halfLength);

                            m_Log.Debug("device info = " + deviceInfo);
                    }

                    if (deviceSecurityLevel != null)
                    {
                        prvData.SecurityInfo = System.Text.Encoding.ASCII.GetString(deviceSecurityLevel);

                            m_Log.Debug("security level = " + prvData.SecurityInfo);
                    }

                    if (expirationDateInString != null)
                    {
                        // The "20" prefix is stored here so that CheckAppletCertificateExpiration
                        // can parse it as is.
                        prvData.CertExpInfo = "20" + System.Text.Encoding.ASCII.GetString(expirationDateInString);     // output in YYMMDDHHmmSS format

                            m_Log.Debug("cert expiration date = " + prvData.CertExpInfo);
                    }


                    // Store the BLOB
                    WriteProvisionBlob(prvData);
                }
                catch (Exception e)
                {
                    m_Log.Error("Oops..!", e);
                }
                finally
                {
                    if (appletSessionHandle != INVALID_SESSION)
                        PaymentAppletWrapper.PaymentAppletCloseSession(appletSessionHandle);
                    // Cleared in finally so that any failure above still lets a later tick start a
                    // new run.
                    m_IsBusyProvisioning = false;
                }
            }
            );
        }

        /// <summary>
        /// Returns the decoded data from the backend, or null on any failure or error status; on
        /// success it also copies the session id into the sigma passed in.
        /// </summary>
        private async Task<byte[]> PostDataToBackEnd(SigmaInfo sigma)
        {
            // A new client is made and disposed on every call, twice per provisioning run.
            HttpClient hClient = new HttpClient();
            try
            {
                byte[] backendData = null;       
                hClient.DefaultRequestHeaders.Accept.Clear();
                hClient.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue(System.Globalization.CultureInfo.CurrentCulture.Name));
                hClient.DefaultRequestHeaders.Add("Authorization", "TOKEN " + Base64ApiKey);
                hClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                
                m_Log.Debug("Serialize the sigma data before posting");

                var jsSer = new JavaScriptSerializer();
                var sigmaJson = jsSer.Serialize(sigma);
                m_Log.DebugFormat("Posting Serialized sigma data", sigmaJson);
                var response = await hClient.PostAsync(new Uri(m_RestEndPoint), new StringContent(sigmaJson, Encoding.UTF8, "application/json"));
                
                if (response.IsSuccessStatusCode)
                {
                    var sigmajsondata = await response.Content.ReadAsStringAsync();
                     m_Log.DebugFormat("We got the Backend Response", sigmajsondata);

                        var postsigma = jsSer.Deserialize<SigmaInfo>(sigmajsondata);
                        if (postsigma != null)
                        {
                            // FromBase64String throws on a null or malformed data field; that
                            // lands in the catch below and the call returns null.
                            backendData = Convert.FromBase64String(postsigma.data);
                            sigma.sessionid = postsigma.sessionid;
                        }
                }
                else
                {
                    m_Log.Warn("The Htpp Call did not succeed" + response.StatusCode);
                }
                return backendData;
            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
                return null;
            }
            finally
            {
                hClient.Dispose();
            }


        }

        private string Base64ApiKey
        {
            get
            {
                var apiKey = "API_KEY_PLACEHOLDER";
                return Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(apiKey));
            }
        }

        /// <summary>
        /// The in-memory blob is set only after the file write succeeds, so a failed write leaves
        /// the cache as it was.
        /// </summary>
        private void WriteProvisionBlob(AppletProviderData applet)
        {
            try
            {
                m_Log.Debug("Serialize the Applet blob data before saving");

                var jsSer = new JavaScriptSerializer();
                var appletJson = jsSer.Serialize(applet);
                System.IO.Directory.CreateDirectory(ModuleConstants.BlobDirectory);
                System.IO.File.WriteAllText(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName, appletJson);
                AppletBlob = applet;
                m_Log.Debug("Applet-Blob data has been stored successfully.");
            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
            }
        }

        /// <summary>
        /// Returns false on a missing file or on any read, parse or Base64 error; a corrupt file
        /// then leads to provisioning at startup.
        /// </summary>
        private bool ReadProvisionBlob()
        {
            try
            {
                if (!System.IO.File.Exists(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName))
                {
                    return false;
                }
                  var jsSer = new JavaScriptSerializer();
                  m_Log.Debug("Read the Applet blob and DeSerialize data");

                  var appletJson = System.IO.File.ReadAllText(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName);

                  AppletBlob = jsSer.Deserialize<AppletProviderData>(appletJson);
                  // SealedData is rebuilt from Value because the integrity and issuer checks work
                  // on the raw bytes.
                  SealedData = Convert.FromBase64String(AppletBlob.Value);
                  m_Log.Debug("We have the needed Applet Blob");
                  return true;
            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
                return false;
            }
        }

        /// <summary>
        /// Only the parsed object is cleared. SealedData is kept, and a null AppletBlob alone makes
        /// ProvisioningNeeded return true.
        /// </summary>
        private void RemoveCachedBlob()
        {
            AppletBlob = null;
            return;
        }
    }
}
