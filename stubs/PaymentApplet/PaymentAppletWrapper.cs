// Plain stand-in for the payment applet in the platform's trusted execution environment, a device
// that can't be had here. It keeps S1 for each session and seals M4 into the layout that
// AppletProvisioner reads, ending the data with a digest so that a corrupt blob is refused.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ProviderManager
{
    public static class PaymentAppletWrapper
    {
        private const int HeaderLength = 80;
        private const int ExpiryOffset = 12, ExpiryLength = 13;
        private const int DeviceInfoOffset = 25, DeviceInfoLength = 16;
        private const int SecurityLevelOffset = 60, SecurityLevelLength = 2;
        private const int DigestLength = 32;
        private const string DeviceId = "2F6A91C4";
        private const string SecurityLevel = "03";

        private static readonly ConcurrentDictionary<IntPtr, byte[]> Sessions = new ConcurrentDictionary<IntPtr, byte[]>();
        private static int _lastHandle;

        public static bool PaymentAppletInit()
        {
            return true;
        }

        public static int ProvisionEpid()
        {
            return 0;
        }

        public static IntPtr PaymentAppletOpenSession()
        {
            var handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            Sessions[handle] = null;
            return handle;
        }

        public static void PaymentAppletCloseSession(IntPtr handle)
        {
            byte[] s1;
            Sessions.TryRemove(handle, out s1);
        }

        public static byte[] GetS1(IntPtr handle)
        {
            var s1 = RandomBytes(32);
            Sessions[handle] = s1;
            return s1;
        }

        public static byte[] ProcessS2GetM3(IntPtr handle, byte[] s2)
        {
            var data = Sessions[handle].Concat(s2).ToArray();
            return Digest(data, data.Length);
        }

        /// <summary>
        /// M4 is the applet certificate's expiry (13 ASCII characters) followed by the issuer
        /// certificate.
        /// </summary>
        public static byte[] ProcessM4ReturnSealedData(IntPtr handle, byte[] m4)
        {
            var keyInfo = RandomBytes(32);
            var creditTag = RandomBytes(16);
            var debitTag = RandomBytes(16);
            var certificate = m4.Skip(ExpiryLength).ToArray();

            var header = new byte[HeaderLength];
            BitConverter.GetBytes(keyInfo.Length).CopyTo(header, 8);
            BitConverter.GetBytes(creditTag.Length).CopyTo(header, 48);
            BitConverter.GetBytes(debitTag.Length).CopyTo(header, 52);
            BitConverter.GetBytes(certificate.Length).CopyTo(header, 56);
            Array.Copy(m4, 0, header, ExpiryOffset, ExpiryLength);
            Encoding.ASCII.GetBytes(DeviceId + "00000000").CopyTo(header, DeviceInfoOffset);
            Encoding.ASCII.GetBytes(SecurityLevel).CopyTo(header, SecurityLevelOffset);

            var sealedData = header.Concat(keyInfo).Concat(creditTag).Concat(creditTag).Concat(debitTag).Concat(certificate).ToArray();
            return sealedData.Concat(Digest(sealedData, sealedData.Length)).ToArray();
        }

        public static byte[] GetCertExpirationDate(IntPtr handle, byte[] sealedData)
        {
            return HeaderField(sealedData, ExpiryOffset, ExpiryLength);
        }

        public static byte[] GetDeviceInfo(IntPtr handle, byte[] sealedData)
        {
            return HeaderField(sealedData, DeviceInfoOffset, DeviceInfoLength);
        }

        public static byte[] GetSecurityLevel(IntPtr handle, byte[] sealedData)
        {
            return HeaderField(sealedData, SecurityLevelOffset, SecurityLevelLength);
        }

        /// <summary>
        /// Null when the digest at the end does not match what comes before it.
        /// </summary>
        private static byte[] HeaderField(byte[] sealedData, int offset, int length)
        {
            if (sealedData == null || sealedData.Length < HeaderLength + DigestLength)
                return null;
            var bodyLength = sealedData.Length - DigestLength;
            if (!Digest(sealedData, bodyLength).SequenceEqual(sealedData.Skip(bodyLength)))
                return null;
            return sealedData.Skip(offset).Take(length).ToArray();
        }

        private static byte[] Digest(byte[] data, int length)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data, 0, length);
        }

        private static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return bytes;
        }
    }
}
