// Plain stand-in for the SGX platform's provider, which can't be had here: Provision fetches the
// provider list from the provider endpoint and keeps one blob for each provider.
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;

namespace BCAXInterface
{
    public class SgxProvider : IDisposable
    {
        public List<SgxPersistentStateBlob> BlobList { get; private set; }

        public SgxProvider()
        {
            this.BlobList = new List<SgxPersistentStateBlob>();
        }

        public void Provision(string restEndpoint, string providerEndpoint)
        {
            using (var client = new WebClient())
                this.BlobList = new JavaScriptSerializer().Deserialize<List<SgxPersistentStateBlob>>(client.DownloadString(providerEndpoint));
        }

        public void Dispose()
        {
        }
    }
}
