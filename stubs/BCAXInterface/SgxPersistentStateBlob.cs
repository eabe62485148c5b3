// Plain stand-in for the SGX platform's persistent state blob, which can't be had here.
namespace BCAXInterface
{
    public class SgxPersistentStateBlob
    {
        public string TokenId { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// The provider's certificate, Base64 DER.
        /// </summary>
        public string Certificate { get; set; }
        public byte[] CertificateInBytes { get; set; }
        public string ExpirationDate { get; set; }
    }
}
