namespace Albatross.App.Licensing {
    /// <summary>
    /// Public key embedded at build. Never ship the private key.
    /// </summary>
    public static class EmbeddedLicenseKey {
        /// <summary>
        /// Must pair with the private key used to sign licences; changing it invalidates every
        /// issued licence.
        /// </summary>
        public const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZunM4ON7pCIN7YO3/K1pPt13sNipDRd672Ksgh618nSkeqYwFw9x3pS8bspK904rthT+jZYM4Ar2xKRVFDq9TQ==";
    }
}
