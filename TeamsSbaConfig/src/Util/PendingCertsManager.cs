/*
 * Keeps pending certificate requests on disk so they can be listed and read back. Each request is
 * one indented JSON file named by its integer request ID, inside a PendingReqDir folder under the
 * application base directory. The static constructor creates that folder before any member runs.
 * Writes and deletes log failures as warnings and never throw, reading a single request throws,
 * and listing skips files it cannot use.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using TeamsSbaConfig.Model.Responses;

namespace TeamsSbaConfig.Util
{
    static class PendingCertsManager
    {                
        static readonly Logger log = LogManager.GetCurrentClassLogger();

        const string PendingReqDir = "PendingReqDir";
        static readonly string RootDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PendingReqDir);

        /// <summary>
        /// A failure here is only logged, so later calls run against a missing folder.
        /// </summary>
        static PendingCertsManager()
        {
            // Create the directory if not exists
            try
            {
                Directory.CreateDirectory(RootDir);
            }
            catch (Exception ex)
            {
                log.Warn(ex, $"Error creating directory '{RootDir}'. Pending certificates manager will not be functional");
            }
        }

        static string GetFileNameFromRequestId(int id)
        {
            return Path.Combine(RootDir, id.ToString());
        }

        public static void AddPendingInfo(CertificatePendingInfoResponse info)
        {
            try
            {
                // WriteAllText overwrites an existing file, so adding the same request ID twice
                // keeps only the latest info.
                var fileName = GetFileNameFromRequestId(info.RequestId);                
                var fileContent = JsonConvert.SerializeObject(info, Formatting.Indented);
                File.WriteAllText(fileName, fileContent);
                log.Info($"Wrote pending cert request ID {info.RequestId} to file '{fileName}'");
            }
            catch (Exception ex)
            {
                log.Warn(ex, $"Failed to write pending cert request ID {info.RequestId}");
            }
        }

        public static void DeletePendingInfo(int requestId)
        {
            var fileName = GetFileNameFromRequestId(requestId);
            try
            {
                // File.Delete does not throw when the file is absent, so deleting an unknown ID
                // still logs it as deleted.
                File.Delete(fileName);
                log.Info($"Deleted pending cert request file '{fileName}'");
            }
            catch (Exception ex)
            {
                log.Warn(ex, $"Error deleting pending cert request '{fileName}'");
            }
        }

        public static void DeleteAllPendingInfo()
        {
            try
            {
                // Each file is deleted in its own try so one failure does not stop the rest; the
                // outer try covers enumeration errors such as a missing folder.
                foreach (var fileName in Directory.EnumerateFiles(RootDir))
                {
                    try
                    {
                        log.Info($"Deleting pending cert request file '{fileName}' (if exists)");
                        File.Delete(fileName);
                    }
                    catch (Exception ex)
                    {
                        log.Warn(ex, $"Error deleting pending cert request '{fileName}'");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, $"Error enumerating files in '{RootDir}'");
            }
        }

        static CertificatePendingInfoResponse GetPendingInfoFromFilename(string fileName)
        {
            var content = File.ReadAllText(fileName);
            var info = JsonConvert.DeserializeObject<CertificatePendingInfoResponse>(content);

            // Rejects a file whose name and content disagree. For example, file 042 passes
            // int.TryParse, but with RequestId 42 the comparison is "042" against "42", so it
            // throws.
            if (Path.GetFileName(fileName) != info.RequestId.ToString())
            {
                throw new InvalidDataException($"Pending cert request filename '{fileName}' does not match content ID: '{info.RequestId}'");
            }

            return info;
        }

        public static IEnumerable<CertificatePendingInfoResponse> GetAllPendingInfo()
        {
            var infos = new List<CertificatePendingInfoResponse>();

            // Unlike DeleteAllPendingInfo, errors enumerating the folder are not caught here and
            // reach the caller.
            foreach (var fileName in Directory.EnumerateFiles(RootDir))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(fileName), out id))
                {
                    log.Warn($"Ignoring non-int pending cert request filename '{fileName}'");
                    continue;
                }

                // Unreadable, unparsable or mismatched files are logged and left out, so the
                // result can hold fewer entries than there are files.
                try
                {
                    var info = GetPendingInfoFromFilename(fileName);
                    infos.Add(info);
                }
                catch (Exception ex)
                {
                    log.Warn(ex, $"Error reading JSON file '{fileName}'");
                }
            }

            return infos;
        }

        public static CertificatePendingInfoResponse GetPendingInfo(int requestId)
        {
            // Nothing is caught here, so a missing, unreadable or mismatched file throws to the
            // caller.
            return GetPendingInfoFromFilename(GetFileNameFromRequestId(requestId));
        }
    }
}
