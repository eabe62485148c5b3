/*
 * Keeps a list of SGX provider blobs cached in memory and in a JSON file under the blob directory,
 * and provisions a new list in the background when none is stored or one nears expiry.
 * StartSgxProvisioningAsync first tries the cache through LoadSgxBlobStorage, which reads the file
 * only while the memory copy is null. Otherwise a worker task asks the default provider from
 * FactorManager to provision, and WriteSgxProvisionBlobList stores the result in memory and on
 * disk. IsProvisioned and isCertificateValid check the expiry date saved with each blob, and the
 * two Load...From methods pick one blob into SgxBlob. m_IsBusyProvisioning is shared with the
 * worker task and makes IsProvisioned report false while it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using log4net;
using System.Net.Http;
using System.Linq;

using System.Security.Cryptography.X509Certificates;

using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using BCAXInterface;

using System.Threading.Tasks;


namespace ProviderManager
{
    class SgxProvisioner
    {
        public class SgxBlobStorage
        {
            public SgxBlobStorage()
            {
                
            }
            /// <summary>
            /// JavaScriptSerializer writes this object as is, so the file holds one object with
            /// this list; an empty list counts as not provisioned in HasSgxProviderAuthData.
            /// </summary>
            public List<SgxPersistentStateBlob> SgxBlobList = new List<SgxPersistentStateBlob>();
        };

        /// <summary>
        /// Set by the two Load...From methods to the first match. A failed lookup sets it to null,
        /// dropping the previous selection.
        /// </summary>
        public SgxPersistentStateBlob SgxBlob { get; private set; }

        /// <summary>
        /// Null means nothing is loaded. LoadSgxBlobStorage fills it from the file only while it is
        /// null, and RemoveCachedBlob resets it to force a reread.
        /// </summary>
        SgxBlobStorage m_SgxBlobStore;

        private readonly string m_RestEndPoint;
        private bool m_IsBusyProvisioning;
        /// <summary>
        /// Read once from the app settings when the type is first used; the literal is used only
        /// when the key is absent.
        /// </summary>
        private static string SGX_PROVIDER_ENDPOINT = System.Configuration.ConfigurationManager.AppSettings["SgxProviderEndpoint"] ?? "https://api.provisioning.example/cloudservice/v2/providers";
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(SgxProvisioner));

        /// <summary>
        /// Used by IsProvisioned, so re-provisioning starts while every blob still has up to 30
        /// days left; isCertificateValid passes 0 instead.
        /// </summary>
        const int SGX_BLOB_EXPIRATION_THRESHOLD_DAYS = 30;

        public SgxProvisioner(string endpoint)
        {
            m_RestEndPoint = endpoint;
        }

        public void StartSgxProvisioningAsync()
        {
            m_Log.Debug("Check to see if we have Sgx Blob available already.");
            // A non-empty list, from memory or from the file, means no provisioning runs.
            if (HasSgxProviderAuthData())
        {
            return;
        }

        // Set before the worker is queued, so calls that arrive before it runs start no other
        // provisioning.
        m_IsBusyProvisioning = true;
        Task.Factory.StartNew
    (
        () =>
        {
            try
            {
                m_Log.Debug("Starting Sgx Provisioning");

                m_Log.Debug("Let's start with creating instances for Factor Manager & Sgx Provider.");

                FactorManager factorMgr = new FactorManager();
                SgxProvider provider = factorMgr.GetDefaultSgxProvider();

                try
                {
                    // The result is read back from provider.BlobList rather than returned; an
                    // empty list leaves both the cache and the file untouched.
                    provider.Provision(m_RestEndPoint, SGX_PROVIDER_ENDPOINT);

                    if (provider.BlobList.Count > 0)
                    {
                        WriteSgxProvisionBlobList(provider.BlobList);
                    }
                    else
                    {
                        m_Log.Warn("FAILED to do Sgx Provisioning.");
                    }
                }
                catch (Exception e)
                {
                    m_Log.Error("Oops..!", e);
                }
                finally
                {
                    provider.Dispose();
                    factorMgr.Dispose();

                    // Cleared whether provisioning succeeded, returned nothing or threw, so
                    // IsProvisioned stops reporting busy.
                    m_IsBusyProvisioning = false;
                }
            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
                // Reached when FactorManager or GetDefaultSgxProvider throws before the inner
                // finally is entered, so the flag must be cleared here as well.
                m_IsBusyProvisioning = false;
            }
        }
    );

    }

    /// <summary>
    /// Returns true only when a cache is loaded, not empty, and every blob is valid. A
    /// missing cache starts re-provisioning and returns false.
    /// </summary>
    public bool IsProvisioned()
    {
        bool    sgxBlobCertificateIsValid = false;
        if (m_IsBusyProvisioning)
        {
            return false;
        }
        else if (m_SgxBlobStore == null)
        {
                // Returns false after starting the work. A store whose list is empty neither
                // re-provisions nor returns true.
                StartSgxReProvisioningAsync();
        }
        else if (m_SgxBlobStore.SgxBlobList.Count > 0)
        {
            m_Log.Debug("Checking to see if SgxBlob Certificate has expired.");
            bool sgxBlobcertificateHasExpired = false;
            // The first blob near expiry starts re-provisioning once and ends the check.
            foreach (SgxPersistentStateBlob blob in m_SgxBlobStore.SgxBlobList)
            {
                // Example: a blob expiring in 10 days gives now + 30 days later than its expiry,
                // so this is true and re-provisioning starts.
                sgxBlobcertificateHasExpired = hasCertificateExpired(blob, SGX_BLOB_EXPIRATION_THRESHOLD_DAYS);
                if (sgxBlobcertificateHasExpired)
                {
                    StartSgxReProvisioningAsync();
                    break;
                }
            }
            if (!sgxBlobcertificateHasExpired)
            {
                m_Log.Debug("Sgx certificate is Valid..!");
                sgxBlobCertificateIsValid = true;
            }
        }
        return sgxBlobCertificateIsValid;
    }

        public bool isCertificateValid()
        {
            if (m_SgxBlobStore == null)
            {
                 return false;
            }
            foreach (SgxPersistentStateBlob blob in m_SgxBlobStore.SgxBlobList)
            {
                // A threshold of 0 checks true expiry only. An empty list returns true here, while
                // IsProvisioned returns false for it.
                if (hasCertificateExpired(blob, 0))
                {
                    m_Log.Debug("Sgx certificate has expired!");
                    return false;
                }
            }
            return true;
        }

        private bool hasCertificateExpired(SgxPersistentStateBlob blob, int days)
        {
            bool certificateHasExpired = false;
            m_Log.Debug("Provider Expiration Date " + blob.ExpirationDate);

            // The text is the local-time string saved by GetExpirationFromCertificate, parsed back
            // with the current culture. With days = 0 and expiry tomorrow, now is earlier, so the
            // result is false.
            DateTime expirationDate = DateTime.Parse(blob.ExpirationDate);
            if (DateTime.Now.AddDays(days) > expirationDate)
            {
                m_Log.Warn("The SgxBlob certificate has expired.");
                certificateHasExpired = true;
            }
            return certificateHasExpired;
        }

        private void StartSgxReProvisioningAsync()
        {
            m_Log.Debug("Sgx-ReProvisioning has been initiated.");
            try
            {
                // File first, then cache: with both gone, HasSgxProviderAuthData inside
                // StartSgxProvisioningAsync finds nothing and provisioning goes ahead. File.Delete
                // does not throw for a missing file; if it throws for another reason, the cache
                // stays and no provisioning starts.
                System.IO.File.Delete(ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName);
                RemoveCachedBlob();
                StartSgxProvisioningAsync();
            }
            catch (UnauthorizedAccessException UAEx)
            {
                m_Log.Debug("UnauthorizedAccessException: Run as adminstrator if Debugging");
                m_Log.Error("Exception deleting Provision BCA Blob", UAEx);
            }
            catch (Exception e)
            {
                m_Log.Error("Exception Provisioning BCA Blob", e);
            }
        }

        private void WriteSgxProvisionBlobList(List<SgxPersistentStateBlob> blobList)
        {
            try
            {
                foreach (SgxPersistentStateBlob blob in blobList)
                {
                    // Each blob gets its decoded certificate and the expiry text read from it
                    // before saving, so the checks only parse a date. A certificate that fails to
                    // load leaves a null date.
                    blob.CertificateInBytes = Convert.FromBase64String(blob.Certificate);
                    blob.ExpirationDate = GetExpirationFromCertificate(blob.CertificateInBytes);
                }
                m_Log.Debug("Serialize the SGX-Blob data before saving");

                // The memory cache is replaced before the file is written, so a failed write still
                // leaves the new list in use until RemoveCachedBlob.
                m_SgxBlobStore = new SgxBlobStorage();
                m_SgxBlobStore.SgxBlobList = blobList;

                var jsSer = new JavaScriptSerializer();
                var sgxJson = jsSer.Serialize(m_SgxBlobStore);
                System.IO.Directory.CreateDirectory(ModuleConstants.BlobDirectory);
                System.IO.File.WriteAllText(ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName, sgxJson);

                m_Log.Debug("SGX-Blob data has been stroed successfully.");
            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
            }
        }

        private bool HasSgxProviderAuthData()
        {
            try
            {
                LoadSgxBlobStorage();

                if (m_SgxBlobStore == null)
                {
                    m_Log.Warn("SgxBlob is NOT available.");
                    return false;
                }

                if (m_SgxBlobStore.SgxBlobList.Count > 0)
                {
                    m_Log.Debug("We have the needed SGX-Blob - No need to do the SGX-Provisioning");
                    return true;
                }
                m_Log.Warn("No SGX-Blob has been found.");
                return false;

            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
                return false;
            }
        }

        public bool LoadSgxProviderBlobFromId(string providerId)
        {
            try
            {
                LoadSgxBlobStorage();

                if (m_SgxBlobStore == null)
                {
                    m_Log.Warn("SgxBlob is NOT available.");
                    return false;
                }

                // FirstOrDefault takes the first blob with this token id; any later duplicate is
                // never chosen.
                SgxBlob = m_SgxBlobStore.SgxBlobList.FirstOrDefault(x => x.TokenId == providerId);
                if (SgxBlob == null)
                {
                    m_Log.Warn("SgxBlob was NOT found");
                    return false;
                }
                m_Log.Debug("we have the needed SGX-Blob");
                return true;
            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
                return false;
            }
        }

        public bool LoadSgxProviderBlobFromWebUrl(string webUrl)
        {
            try
            {
                LoadSgxBlobStorage();

                if (m_SgxBlobStore == null)
                {
                    m_Log.Warn("SgxBlob is NOT available.");
                    return false;
                }

                SgxBlob = m_SgxBlobStore.SgxBlobList.FirstOrDefault(x => x.Url == webUrl);
                if (SgxBlob == null)
                {
                    m_Log.Warn("SgxBlob was NOT found");
                    return false;
                }
                m_Log.Debug("we have the needed SGX-Blob");
                return true;
            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
                return false;
            }
        }

        private void LoadSgxBlobStorage()
        {
            try
            {
                if (m_SgxBlobStore != null)
                {
                    m_Log.Debug("Reading the blob info from memory..!");
                    return;
                }

                // A missing file leaves the store null, which callers treat as not available.
                if (!System.IO.File.Exists(ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName))
                {
                    return;
                }
                    var jsSer = new JavaScriptSerializer();
                    m_Log.Debug("Read the SGX-Blob and DeSerialize data");
                    var sgxJson = System.IO.File.ReadAllText(ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName);

                    // A deserialization error is caught below and leaves the store null.
                    m_SgxBlobStore = jsSer.Deserialize<SgxBlobStorage>(sgxJson);
            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
            }
        }


        string GetExpirationFromCertificate(byte[] data)
        {
            try
            {
                // GetExpirationDateString gives local time in the current culture's format, the
                // form hasCertificateExpired parses back.
                return new X509Certificate(data).GetExpirationDateString();
            }
            catch (Exception e)
            {
                m_Log.Error("Oops..!", e);
                return null;
            }
        }

        public void RemoveCachedBlob()
        {
            // Only the list is cleared; SgxBlob keeps any blob already picked.
            m_SgxBlobStore = null;
        }

    }

}
