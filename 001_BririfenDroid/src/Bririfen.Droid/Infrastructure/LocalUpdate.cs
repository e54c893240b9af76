using System;
using System.IO;
using Android.Content.Res;

namespace Bririfen.Droid.Infrastructure
{
    /// <summary>
    /// Copies update files bundled in the APK assets into an "updates" folder under the documents
    /// directory, so they can be applied from a file path.
    /// </summary>
    public static class LocalUpdate
    {
        /// <summary>
        /// Reads a given asset file from the android resource zip and writes it to the disk. 
        /// Used for run local updates in connected mode.
        /// </summary>
        /// <param name="version">Software version the update file belongs to.</param>
        /// <param name="isAnalog">Analog device requires different software update file.</param>
        /// <param name="assets">Asset manager to read the update file from.</param>
        /// <returns>File path to the written file on disc or NULL if write failed.</returns>
        public static string WriteSoftwareUpdateAssetFileToDisc(Version version, bool isAnalog, AssetManager assets)
        {
            try
            {
                // For version 1.2.3 on an analog device the asset is "Software/1_2_3_GESO_A.bin";
                // otherwise it ends in "_IOL.bin". Any exception, such as a null version, returns
                // null.
                return WriteUpdateAssetFileToDisc(version.ToString().Replace(".", "_") + "_GESO_" + (isAnalog ? "A" : "IOL") + ".bin",
                                                            "Software",
                                                            assets);
            }
            catch { }
            return null;
        }

        public static (string, string) WriteFirmwareUpdateAssetFileToDisc(Version version)
        {
            string apploaderFile = null, applicationFile = null;
            try
            {
                // Version 2.0.1 gives "2_0_1_apploader.gbl" and "2_0_1_application.gbl" in
                // "Firmware". Each write returns null on its own failure, so one tuple element can
                // be null while the other is set.
                var namePart = version.ToString().Replace(".", "_") + "_";
                var apploaderFileName = namePart + "apploader.gbl";
                var applicationFileName = namePart + "application.gbl";

                apploaderFile = WriteUpdateAssetFileToDisc(apploaderFileName, "Firmware", Android.App.Application.Context.Assets);
                applicationFile = WriteUpdateAssetFileToDisc(applicationFileName, "Firmware", Android.App.Application.Context.Assets);
            }
            catch { return (null, null); }

            return (apploaderFile, applicationFile);
        }

        /// <summary>
        /// Reads a given asset file from the android resource zip and writes it to the disk. 
        /// Used for run local updates in connected mode.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="resourceFolder">Subfolder in Assets directory.</param>
        /// <param name="assets">Asset manager to read the file from.</param>
        /// <returns>File path to the written file on disc or NULL if write failed.</returns>
        private static string WriteUpdateAssetFileToDisc(string fileName, string resourceFolder, AssetManager assets)
        {
            try
            {
                //read from assets
                byte[] data = null;
                using (var reader = new StreamReader(assets.Open(resourceFolder + "/" + fileName)))
                using (var ms = new MemoryStream())
                {
                    // Bytes are copied from the underlying stream, so the reader does no text
                    // decoding. The whole file is held in memory before it is written.
                    reader.BaseStream.CopyTo(ms);
                    data = ms.ToArray();
                }

                //Save it to the local file system directory
                string folderPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "updates");
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                string fileFullName = System.IO.Path.Combine(folderPath, fileName);
                // Overwrites any earlier copy of the same file.
                File.WriteAllBytes(fileFullName, data);
                return fileFullName;
            }
            catch { }
            return null;
        }
    }
}
