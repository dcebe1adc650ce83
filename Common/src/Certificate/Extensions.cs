/*
 * Checks whether a certificate's public or private key can be read by touching a key property and
 * reporting any exception as false.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Common.Certificate
{
    public static class Extensions
    {
        public static bool CanAccessPublicKey(this X509Certificate2 cert)
        {
            try
            {
                _ = cert.PublicKey.Key;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CanAccessPrivateKey(this X509Certificate2 cert)
        {
            try
            {
                // A certificate without a private key returns null here, so the exception is
                // caught and false is returned.
                _ = cert.PrivateKey.KeyExchangeAlgorithm;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
