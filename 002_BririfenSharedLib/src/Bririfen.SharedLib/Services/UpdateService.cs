/*
 * Fetches update lists and update files from a web folder that is laid out by device type and
 * update kind, and stores files in an updates folder under the user's documents folder. Every
 * network and file method catches all exceptions and returns null or false instead, so callers
 * must check each result. CreateRootFolder has to run before WriteFile, because File.WriteAllBytes
 * does not create missing folders. CompareVersions orders two versions on a chosen number of their
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Bririfen.SharedLib.Models;
using Newtonsoft.Json;

namespace Bririfen.SharedLib.Services
{
    public class UpdateService
    {
        public enum UpdateType
        {
            Firmware,
            Software,
            MCUFirmware
        }

        private const string updatesURL = "https://files.company.example/updates/";

        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Computed once for each instance; every file method resolves its file name inside this
        /// folder.
        /// </summary>
        private readonly string rootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "updates");

        /// <summary>
        /// Compares the first fieldCount fields (major, minor, build, revision) of two versions; a missing field counts as 0.
        /// </summary>
        /// <returns>Less than 0 if a is older than b, 0 if equal, greater than 0 if a is newer.</returns>
        public static int CompareVersions(Version a, Version b, int fieldCount)
        {
            // System.Version reports an unset Build or Revision as -1, and Math.Max below turns
            // that into 0, so 1.2 and 1.2.0 compare equal. A null a or b throws here.
            int[] fieldsA = { a.Major, a.Minor, a.Build, a.Revision };
            int[] fieldsB = { b.Major, b.Minor, b.Build, b.Revision };
            // A fieldCount above 4 is capped by the array length, and 0 or less compares nothing
            // and gives 0. Example: 1.2.3 against 1.2.5 gives 0 with fieldCount 2 and less than 0
            // with fieldCount 3.
            for (int i = 0; i < fieldCount && i < fieldsA.Length; i++)
            {
                int result = Math.Max(fieldsA[i], 0).CompareTo(Math.Max(fieldsB[i], 0));
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        public async Task<List<WFUpdateInfo>> GetUpdateInfos(string deviceType, UpdateType type)
        {
            try
            {
                string json = await httpClient.GetStringAsync(GetUpdateURL(deviceType, type, "updates.json"));
                return JsonConvert.DeserializeObject<List<WFUpdateInfo>>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<byte[]> DownloadFileAsync(string deviceType, UpdateType type, string path)
        {
            try
            {
                return await httpClient.GetByteArrayAsync(GetUpdateURL(deviceType, type, path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string GetUpdateURL(string deviceType, UpdateType type, string path)
        {
            // Example: device type "ABC" with MCUFirmware gives updatesURL + "abc/mcufirmware/" +
            // path, so server folders must use lower case names.
            return updatesURL + deviceType.ToLowerInvariant() + "/" + type.ToString().ToLowerInvariant() + "/" + path;
        }

        public void CreateRootFolder()
        {
            Directory.CreateDirectory(rootFolder);
        }

        public bool WriteFile(string fileName, byte[] content)
        {
            try
            {
                File.WriteAllBytes(Path.Combine(rootFolder, fileName), content);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public byte[] GetFileAsByteArray(string fileName)
        {
            try
            {
                return File.ReadAllBytes(Path.Combine(rootFolder, fileName));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string[] GetFileAsStringArray(string fileName)
        {
            try
            {
                return File.ReadAllLines(Path.Combine(rootFolder, fileName));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
