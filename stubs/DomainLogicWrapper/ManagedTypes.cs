// Stand-in for the token middleware and the smart card (a plain stand-in for a device),
// written for this project.

namespace DomainLogicWrapper
{
    /// <summary>
    /// Kind of token the middleware reports for a reader.
    /// </summary>
    public enum ManagedTokenTypes
    {
        Undefined,
        Valid,
        FipsMode,
        Invalid,
        Blank,
        Unsupported,
        Unknown,
        Unrecognized
    }

    /// <summary>
    /// What the middleware tells about one reader and its card.
    /// </summary>
    public class ManagedTokenInfo
    {
        public ManagedTokenTypes Type { get; set; }
        public string Label { get; set; }
        public string ReaderName { get; set; }
        public string SerialNumber { get; set; }
        public bool IsPinChangeNeeded { get; set; }
    }

    /// <summary>
    /// A certificate stored on a token.
    /// </summary>
    public class ManagedCertificate
    {
        public ManagedCertificate(byte[] value)
        {
            Value = value;
        }

        /// <summary>
        /// The certificate's DER bytes.
        /// </summary>
        public byte[] Value { get; set; }
    }
}
