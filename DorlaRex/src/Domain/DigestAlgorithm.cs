/*
 * Closed set of four digest algorithms, each a single shared instance holding its hyphenated name.
 * valueOf turns a name back into that same instance, so code that compares instances with == or
 * Equals (not overridden here, hence reference equality) also works on parsed values.
 */
using System;

namespace DorlaRex.Domain
{
    public class DigestAlgorithm
    {
        /* ENUM STARTS */
        public static readonly DigestAlgorithm SHA1 = new DigestAlgorithm("SHA-1");
        public static readonly DigestAlgorithm SHA256 = new DigestAlgorithm("SHA-256");
        public static readonly DigestAlgorithm SHA384 = new DigestAlgorithm("SHA-384");
        public static readonly DigestAlgorithm SHA512 = new DigestAlgorithm("SHA-512");
        /* ENUM ENDS */

        private readonly String algorithmName;

        private DigestAlgorithm(String algorithmName)
        {
            this.algorithmName = algorithmName;
        }

        public String getAlgorithm()
        {
            return algorithmName;
        }

        public String toString()
        {
            return algorithmName;
        }

        /// <summary>
        /// Exact, case-sensitive match on the hyphenated name: "SHA-256" succeeds, while "sha-256"
        /// or "SHA256" throws, and null fails all four tests and throws as well.
        /// </summary>
        public static DigestAlgorithm valueOf(String digestAlgorithmString)
        {
            if (SHA1.getAlgorithm().Equals(digestAlgorithmString))
            {
                return SHA1;
            }
            else if (SHA256.getAlgorithm().Equals(digestAlgorithmString))
            {
                return SHA256;
            }
            else if (SHA384.getAlgorithm().Equals(digestAlgorithmString))
            {
                return SHA384;
            }
            else if (SHA512.getAlgorithm().Equals(digestAlgorithmString))
            {
                return SHA512;
            }
            else
            {
                throw new Exception("No DigestAlgorithm found for string: " + digestAlgorithmString);
            }
        }

    }
}
