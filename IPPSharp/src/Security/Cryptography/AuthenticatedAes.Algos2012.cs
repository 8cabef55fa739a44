/*
 * Abstract AES base for authenticated symmetric modes that fixes a 128-bit block and a 256-bit
 * default key, and creates concrete instances by name through CryptoConfig2.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace Security.Cryptography {
    #region AuthenticatedAes
    public abstract class AuthenticatedAes : AuthenticatedSymmetricAlgorithm {
        private static KeySizes[] s_legalBlockSizes = { new KeySizes(minSize: 128, maxSize: 128, skipSize: 0) };
        /// <summary>
        /// Keys of 128, 192 or 256 bits: from 128 up to 256 in 64-bit steps.
        /// </summary>
        private static KeySizes[] s_legalKeySizes = { new KeySizes(minSize: 128, maxSize: 256, skipSize: 64) };

        protected AuthenticatedAes() {
            LegalBlockSizesValue = s_legalBlockSizes;
            LegalKeySizesValue = s_legalKeySizes;

            BlockSizeValue = 128;
            KeySizeValue = 256;
        }

        public static new AuthenticatedAes Create() {
            return AuthenticatedAes.Create("AuthenticatedAes");
        }

        public static new AuthenticatedAes Create(string algorithm) {
			if (algorithm == null) {
				throw new ArgumentNullException("algorithm");
			}
			// Yields null when the created object is not an AuthenticatedAes.
			return CryptoConfig2.CreateFromName(algorithm) as AuthenticatedAes;
		}
	}
	#endregion
}
