/*
 * Derives a machine-bound identifier and passes it to a native library call to get the key that
 * checks signed license tokens. It also reads and writes the license token file. GetMachineId
 * feeds GetLicenseInfo, and both ReadLicenseFile and WriteLicenseFile use GetLicenseInfo, so a
 * token only decodes on a machine whose identifier yields the matching key. WriteLicenseFile
 * validates a token before it writes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Management;
using System.IO;
using JWT;
using Newtonsoft.Json;

namespace TeamsSbaConfig.License
{
    public static class LicenseHelper
    {
        /// <summary>
        /// The name is relative, so the file is read and written in the process's current
        /// directory.
        /// </summary>
        public const string LicenseFileName = "license.dat";
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        [DllImport("LicenseTool.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall )]
        [return: MarshalAs(UnmanagedType.LPStr)]
        static extern string Validate(string Key);

        public static string GetMachineId()
        {
            // Picks the Ethernet adapter whose address sorts first as text, so the choice does not
            // depend on the order in which adapters are listed.
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                  .Where(x => x.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                  .Select(x => x.GetPhysicalAddress())
                  .OrderBy(x => x.ToString()).
                    FirstOrDefault();
            byte[] firstChunk = mac.GetAddressBytes();

              // Calc Secondchunk

              byte[] Hash1 = null;
              string objval = "";
              string Host = "localhost";
              ManagementScope MgmtScope = new ManagementScope(string.Format("\\\\{0}\\root\\CIMV2", Host), null);
              MgmtScope.Connect();

              ObjectQuery MyQry = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
              ManagementObjectSearcher MgmtSearcher = new ManagementObjectSearcher(MgmtScope, MyQry);
              // If the query returns several rows, the UUID from the last row is the one kept.
              foreach (ManagementObject mo in MgmtSearcher.Get())
              {
                  objval = (string)mo["UUID"];
              }
              // Dashes are stripped, so a 36-character UUID becomes 32 ASCII bytes.
              Hash1 = Encoding.ASCII.GetBytes(objval.Replace("-", string.Empty));

              using (SHA1 sha1 = new SHA1Managed())
              {
                  var offset = 0;
                  // Hashes MAC bytes 0–2, then the UUID bytes, then MAC bytes 3–5 as the final
                  // block. The 20-byte hash is shown as 40 lowercase hex characters.
                  offset = sha1.TransformBlock(firstChunk, 0, 3, firstChunk, 0); // MAC for mac
                  sha1.TransformBlock(Hash1, 0, Hash1.Length, Hash1, 0);
                  sha1.TransformFinalBlock(firstChunk, 3, 3); // MAC for Serial
                                                              // Create result string
                  var result = string.Join(string.Empty, sha1.Hash.Select(b => b.ToString("x2")));

                  log.Info($"Mac: {mac}");
                  log.Info($"IPV6: {objval}");
                  log.Info($"MachineId: {result}");
                  return result;
             }
         }

        public static Dictionary<string, object> ReadLicenseFile()
        {
            var licenseString = File.ReadAllText(LicenseFileName);

            return GetLicenseInfo(licenseString);
        }

        private static Dictionary<string, object> GetLicenseInfo(string jwtToken)
        {
            if (string.IsNullOrEmpty(jwtToken))
                throw new ArgumentException(nameof(jwtToken));

            // The secret depends on this machine's identifier, and the true flag makes the decoder
            // verify the token's signature with it.
            var secret = Validate(GetMachineId());
            return JsonWebToken.DecodeToObject<Dictionary<string, object>>(jwtToken, secret, true);
        }

        public static void WriteLicenseFile(string licenseString)
        {
            if (string.IsNullOrEmpty(licenseString))
                throw new ArgumentException(nameof(licenseString));

            // Decoding first means a token that fails never overwrites an existing license file.
            // The caller gets an ApplicationException with the cause inside.
            try
            {
                // Just try reading to make sure it is a valid key
                GetLicenseInfo(licenseString);
            }
            catch(Exception ex)
            {
                throw new ApplicationException("Invalid license", ex);
            }

            File.WriteAllText(LicenseFileName, licenseString);
        }
    }
}
