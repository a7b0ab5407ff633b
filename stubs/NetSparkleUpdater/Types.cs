// Stand-in for the NetSparkleUpdater library (types other than SparkleUpdater), written from its
// callers in src/ (UpdateService.cs, NetSparkleLogger.cs and the view models); not the real library.
using System.ComponentModel;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater
{
    /// <summary>One &lt;item&gt; of a Sparkle appcast.</summary>
    public class AppCastItem
    {
        public string? Title { get; set; }
        public string? Version { get; set; }
        public string? Description { get; set; }
        public string? DownloadLink { get; set; }
        /// <summary>Base64 Ed25519 signature of the enclosure file (sparkle:edSignature).</summary>
        public string? DownloadSignature { get; set; }
        /// <summary>sparkle:os; null or empty means every OS.</summary>
        public string? OperatingSystem { get; set; }
        public long UpdateSize { get; set; }
    }

    /// <summary>Result of an appcast check; Updates is newest first.</summary>
    public class UpdateInfo
    {
        public UpdateInfo(UpdateStatus status, List<AppCastItem>? updates = null)
        {
            Status = status;
            Updates = updates ?? [];
        }

        public UpdateStatus Status { get; set; }
        public List<AppCastItem> Updates { get; set; }
    }
}

namespace NetSparkleUpdater.Enums
{
    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        CouldNotDetermine
    }

    /// <summary>Only the mode the app uses: downloads must carry a valid signature, the appcast
    /// itself is not signed.</summary>
    public enum SecurityMode
    {
        OnlyVerifySoftwareDownloads
    }
}

namespace NetSparkleUpdater.Events
{
    public class ItemDownloadProgressEventArgs : ProgressChangedEventArgs
    {
        public ItemDownloadProgressEventArgs(int progressPercentage, object? userState,
            long bytesReceived, long totalBytesToReceive)
            : base(progressPercentage, userState)
        {
            BytesReceived = bytesReceived;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public long BytesReceived { get; }
        /// <summary>-1 when the size is unknown.</summary>
        public long TotalBytesToReceive { get; }
    }
}

namespace NetSparkleUpdater.Interfaces
{
    public interface ILogger
    {
        void PrintMessage(string message, params object[]? arguments);
    }

    public interface ISignatureVerifier
    {
        SecurityMode SecurityMode { get; }

        /// <summary>True only if <paramref name="signature"/> (base64) is a valid signature of the
        /// file's bytes. A missing or malformed signature is false.</summary>
        bool VerifySignatureOfFile(string? signature, string binaryPath);
    }
}

namespace NetSparkleUpdater.SignatureVerifiers
{
    /// <summary>Checks Ed25519 signatures (Sparkle's edSignature) with BouncyCastle.</summary>
    public class Ed25519Checker : ISignatureVerifier
    {
        private readonly Ed25519PublicKeyParameters? _publicKey;

        /// <summary>A key that is not 32 bytes of base64 is kept as "no key", so every check
        /// fails.</summary>
        public Ed25519Checker(SecurityMode mode, string base64PublicKey)
        {
            SecurityMode = mode;
            try
            {
                var bytes = Convert.FromBase64String(base64PublicKey.Trim());
                if (bytes.Length == Ed25519PublicKeyParameters.KeySize)
                    _publicKey = new Ed25519PublicKeyParameters(bytes, 0);
            }
            catch (FormatException)
            {
                _publicKey = null;
            }
        }

        public SecurityMode SecurityMode { get; }

        public bool VerifySignatureOfFile(string? signature, string binaryPath)
        {
            if (_publicKey == null || string.IsNullOrWhiteSpace(signature))
                return false;

            byte[] sig;
            try { sig = Convert.FromBase64String(signature.Trim()); }
            catch (FormatException) { return false; }
            if (sig.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize)
                return false;

            var signer = new Ed25519Signer();
            signer.Init(false, _publicKey);
            using (var file = File.OpenRead(binaryPath))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    signer.BlockUpdate(buffer, 0, read);
            }
            return signer.VerifySignature(sig);
        }
    }
}
