/*
 * Tests the signing tool end to end by running its assembly under mono as a separate process and
 * checking the files it leaves on disk, and also calls ZipUtil's pack and unpack methods directly.
 * Each test builds a fixture folder under its own temp root and runs the tool with one of its
 * argument forms. AssertSignedResult then unpacks Algorithm.zip and Site.zip with fresh ZipUtil
 * instances and verifies three RSA SHA-1 PKCS#1 signatures against the certificate in
 * publicKey.key. xUnit creates a new instance for each test, so each test gets a new root, which
 * Dispose deletes afterward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace QUANEREX.Core.Tools.FileSigner.Tests
{
    public class FileSignerTests : IDisposable
    {
        /// <summary>
        /// The tool is started from the file of the assembly that defines ZipUtil, and Run hands
        /// this path to mono, so that assembly must be runnable as an executable.
        /// </summary>
        private static readonly string ExePath = typeof(ZipUtil).Assembly.Location;

        /// <summary>
        /// A fresh GUID for each instance keeps tests from sharing folders, and the "N" format
        /// gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "FileSignerTests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Recursively removes everything the test and the tool wrote under root, including the
            // received, sender and receiver folders.
            Directory.Delete(root, true);
        }

        // A folder holding Master/ and Site/, each with a file and a file in a subfolder.
        private string MakeAlgorithmFolder(params string[] names)
        {
            // The path is always root/alg, so a second call adds folders to the existing tree
            // instead of making a new one.
            string path = Path.Combine(root, "alg");

            foreach (string name in names)
            {
                Directory.CreateDirectory(Path.Combine(path, name, "sub"));
                // Each top-level file holds its folder's name, so Master/Master.txt contains
                // "Master" and unpacked content can be traced to its source.
                File.WriteAllText(Path.Combine(path, name, name + ".txt"), name);
                File.WriteAllText(Path.Combine(path, name, "sub", "inner.txt"), name + " inner");
            }

            return path;
        }

        // Starts the exe as its own process, as a user does; standard input is closed.
        private static string Run(string workingFolder, string exePath, params string[] args)
        {
            // Every argument, including the exe path, is wrapped in double quotes and joined with
            // spaces, so a path with spaces still reaches the tool as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { exePath }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workingFolder
            };

            using (Process process = Process.Start(info))
            {
                // With input closed at once, any prompt that reads a line gets end of input
                // instead of waiting forever.
                process.StandardInput.Close();
                // All output is read before WaitForExit, so a full output pipe cannot block the
                // child while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static void AssertSigned(RSA key, string dataFile, string signatureFile)
        {
            // The data file path is the failure message, which names the file whose signature did
            // not verify.
            Assert.True(key.VerifyData(File.ReadAllBytes(dataFile), File.ReadAllBytes(signatureFile), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1), dataFile);
        }

        // Unpacks the result as the receiving side does and checks every signature against Site.zip's publicKey.key.
        private void AssertSignedResult(string resultFolder)
        {
            ZipUtil algorithm = new ZipUtil(Path.Combine(root, "received"));
            Assert.Null(algorithm.Unpack(File.ReadAllBytes(Path.Combine(resultFolder, "Algorithm.zip"))));
            // The ordinal sort makes the check independent of directory enumeration order, and
            // exactly these four files must be present.
            Assert.Equal(new[] { "Master.ec", "Master.zip", "Site.ec", "Site.zip" }, Directory.GetFiles(algorithm.UnzippedBasePath).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));

            ZipUtil site = new ZipUtil(Path.Combine(root, "receivedSite"));
            Assert.Null(site.Unpack(File.ReadAllBytes(Path.Combine(algorithm.UnzippedBasePath, "Site.zip"))));
            // publicKey.key holds base64 certificate bytes, and the certificate's RSA public key
            // checks all three signatures.
            RSA key = new X509Certificate2(Convert.FromBase64String(File.ReadAllText(Path.Combine(site.UnzippedBasePath, "publicKey.key")))).GetRSAPublicKey();

            AssertSigned(key, Path.Combine(resultFolder, "Algorithm.zip"), Path.Combine(resultFolder, "Signed.ec"));
            AssertSigned(key, Path.Combine(algorithm.UnzippedBasePath, "Master.zip"), Path.Combine(algorithm.UnzippedBasePath, "Master.ec"));
            AssertSigned(key, Path.Combine(algorithm.UnzippedBasePath, "Site.zip"), Path.Combine(algorithm.UnzippedBasePath, "Site.ec"));
            // The tool must remove its Temp working folder from the result folder.
            Assert.False(Directory.Exists(Path.Combine(resultFolder, "Temp")));
        }

        [Fact]
        public void FirstOption_ExeAlone_SignsBesideMasterAndSite()
        {
            string alg = MakeAlgorithmFolder("Master", "Site");
            string alone = Path.Combine(root, "alone");
            Directory.CreateDirectory(alone);
            File.Copy(ExePath, Path.Combine(alone, Path.GetFileName(ExePath)));

            string output = Run(alone, Path.Combine(alone, Path.GetFileName(ExePath)), alg, "SomePassword");

            Assert.Contains("Your signed file is located at: " + alg, output);
            AssertSignedResult(alg);
        }

        [Fact]
        public void SecondOption_WritesIntoResultFolderOrAboveMaster_GivenFullOrRelativePaths()
        {
            string alg = MakeAlgorithmFolder("Master", "Site");
            string result = Path.Combine(root, "out");

            // Second form: Master, Site, password and a result folder, with full paths here.
            Run(root, ExePath, Path.Combine(alg, "Master"), Path.Combine(alg, "Site"), "SomePassword", result);

            AssertSignedResult(result);
            Assert.False(File.Exists(Path.Combine(alg, "Algorithm.zip")));

            // Relative paths resolve against the working folder, so ".." from alg puts the result
            // in root/relative.
            Run(alg, ExePath, "Master", "Site", "SomePassword", Path.Combine("..", "relative"));

            AssertSignedResult(Path.Combine(root, "relative"));
            Assert.False(Directory.Exists(Path.Combine(alg, "Unzipping")));

            // With no result folder given, output goes to Master's parent folder, which is alg
            // here.
            Run(alg, ExePath, "Master", "Site", "SomePassword");
            AssertSignedResult(alg);

            // Trailing separators must be trimmed. The reported location is alg followed directly
            // by a newline, and nothing is written inside Master.
            string output = Run(root, ExePath, Path.Combine(alg, "Master") + Path.DirectorySeparatorChar, Path.Combine(alg, "Site") + Path.DirectorySeparatorChar, "SomePassword");
            Assert.Contains("Your signed file is located at: " + alg + Environment.NewLine, output);
            Assert.False(File.Exists(Path.Combine(alg, "Master", "Algorithm.zip")));
        }

        [Fact]
        public void ErrorPaths_PrintTheirMessage()
        {
            string alg = MakeAlgorithmFolder("Site");
            // A lone password matches neither argument form, so the usage text is printed.
            Assert.Contains("You have two options", Run(root, ExePath, "SomePassword"));

            // Only Site exists so far, so the tool names the missing Master path.
            Assert.Contains("The folder could not be found at '" + Path.Combine(alg, "Master") + "'", Run(root, ExePath, alg, "SomePassword"));

            MakeAlgorithmFolder("Master");
            // With both folders present, the wrong password makes signing fail and leaves no
            // Algorithm.zip behind.
            Assert.Contains("An error occured while signing the file", Run(root, ExePath, alg, "WrongPassword"));
            Assert.False(File.Exists(Path.Combine(alg, "Algorithm.zip")));
        }

        [Fact]
        public void ZipUtil_ReceivingCalls()
        {
            string alg = MakeAlgorithmFolder("Master", "Site");
            ZipUtil sender = new ZipUtil(Path.Combine(root, "sender"));
            sender.AddDirectoryToZip(alg);

            ZipUtil receiver = new ZipUtil(Path.Combine(root, "receiver"));
            // Unpack returns null on success and an error message string on failure, as the
            // three-byte input below shows.
            Assert.Null(receiver.Unpack(sender.Pack()));

            string master = Path.Combine(receiver.UnzippedBasePath, "Master");
            Assert.Equal("Master inner", File.ReadAllText(Path.Combine(master, "sub", "inner.txt")));
            // The count of two is Master.txt plus sub/inner.txt, so the search reaches into
            // subfolders.
            Assert.Equal(2, receiver.GetFilesInSubFolder("Master", "*.txt").Length);
            // With true, a list holding only Master fails while one holding both folders passes.
            // With false, one existing folder is enough, and a folder that was never packed fails.
            Assert.True(receiver.CheckForSubDirectoryNames(new List<string> { master, Path.Combine(receiver.UnzippedBasePath, "Site") }, true));
            Assert.False(receiver.CheckForSubDirectoryNames(new List<string> { master }, true));
            Assert.True(receiver.CheckForSubDirectoryNames(new List<string> { master }, false));
            Assert.False(receiver.CheckForSubDirectoryNames(new List<string> { Path.Combine(receiver.UnzippedBasePath, "Other") }, false));

            Assert.StartsWith("Error unpacking zip file", receiver.Unpack(new byte[] { 1, 2, 3 }));

            receiver.CleanUp();
            // CleanUp deletes the whole unpack folder.
            Assert.False(Directory.Exists(receiver.UnzippedBasePath));
        }
    }
}
