/*
 * Wraps Ionic.Zip to build a zip in memory from queued directories and generated files, and to
 * unpack a zip into a working folder and inspect what it held. Each instance owns a working
 * folder, UnzippedBasePath, which is created in the constructor. Pack and Unpack pass data through
 * temporary zip files in that folder and delete them afterwards. Directories and files are only
 * recorded until Pack runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;

namespace QUANEREX.Core.Tools.FileSigner
{
    public class ZipUtil
    {
        public string UnzippedBasePath { get; private set; }
        public string TmpZipFilePath { get; private set; }
        public string NewZipPath { get; private set; }

        protected List<string> FilesForZip { get; set; }
        protected List<string> DirectoriesForZip { get; set; }

        /// <summary>
        /// You should use a dynamic string for the base path (such as current time) so the resources are not 
        /// modified by another instance of this class.
        /// </summary>
        public ZipUtil(string basePathUniqueString)
        {
            // A relative argument gives "Unzipping\<arg>" under the current directory, while a
            // rooted argument replaces the "Unzipping" part entirely.
            UnzippedBasePath = Path.Combine("Unzipping", basePathUniqueString);

            TmpZipFilePath = Path.Combine(UnzippedBasePath, "Temp.zip");
            NewZipPath = Path.Combine(UnzippedBasePath, "New_temp.zip");

            FilesForZip = new List<string>();
            DirectoriesForZip = new List<string>();

            if (!Directory.Exists(UnzippedBasePath))
            {
                Directory.CreateDirectory(UnzippedBasePath);
            }
        }

        public void CleanUp()
        {
            if (Directory.Exists(UnzippedBasePath))
            {
                Directory.Delete(UnzippedBasePath, true);
            }
        }

        public string Unpack(byte[] algoZipFile)
        {
            try
            {
                File.WriteAllBytes(TmpZipFilePath, algoZipFile);

                using (ZipFile zip = ZipFile.Read(TmpZipFilePath))
                {
                    zip.ParallelDeflateThreshold = -1;
                    foreach (ZipEntry entry in zip.Entries)
                    {
                        entry.Extract(UnzippedBasePath, ExtractExistingFileAction.OverwriteSilently);
                    }
                }

                File.Delete(TmpZipFilePath);
            }
            catch (Exception err)
            {
                // Errors are returned, not thrown: a message string on failure and null on
                // success.
                return string.Format("Error unpacking zip file. Details: " + err.Message);
            }

            return null;
        }

        public void AddContentAsFileToZip(string fileName, string fileContent)
        {
            string path = Path.Combine(UnzippedBasePath, fileName);

            File.WriteAllText(path, fileContent);

            FilesForZip.Add(path);
        }

        public void AddDirectoryToZip(string directory)
        {
            DirectoriesForZip.Add(directory);
        }

        public byte[] Pack()
        {
            using (ZipFile zip = new ZipFile())
            {
                // A threshold of -1 disables parallel compression, so each entry is deflated on
                // one thread.
                zip.ParallelDeflateThreshold = -1;

                foreach(string dir in DirectoriesForZip)
                {
                    // Directory contents are placed at the zip root rather than under the
                    // directory's own name, so files from several directories share one root.
                    zip.AddDirectory(dir, "");
                }

                foreach (string file in FilesForZip)
                {
                    zip.AddFile(file, "");
                }

                // The zip is saved to NewZipPath, read back into memory and then deleted, so a
                // successful Pack leaves no zip file behind.
                zip.Save(NewZipPath);
            }

            byte[] contents = File.ReadAllBytes(NewZipPath);

            File.Delete(NewZipPath);

            return contents;
        }

        public string[] GetFilesInSubFolder(string subFolder, string searchPattern)
        {
            return Directory.GetFiles(Path.Combine(UnzippedBasePath, subFolder), searchPattern, SearchOption.AllDirectories);
        }

        public bool CheckForSubDirectoryNames(List<string> dirNames, bool exactlyThose)
        {
            // GetDirectories returns paths that include UnzippedBasePath, so the names in dirNames
            // are compared against those full strings.
            List<string> subDirectories = Directory.GetDirectories(UnzippedBasePath).ToList();

            // With exactlyThose, the counts must match as well; for example, two expected names
            // against three subfolders fails even if both names exist.
            if(exactlyThose && dirNames.Count != subDirectories.Count)
            {
                return false;
            }

            foreach (string name in dirNames)
            {
                if (!subDirectories.Contains(name))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
