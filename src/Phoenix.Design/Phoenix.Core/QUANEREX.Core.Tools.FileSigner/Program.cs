/*
 * Command-line tool that packs two algorithm folders, Master and Site, into zips and signs each
 * one. It then signs an outer zip that holds all of them, using an RSA key from a PKCS#12
 * certificate embedded in the executable and unlocked by the password argument. CreateZip builds
 * and signs each inner zip in a Temp folder under the result folder. Temp is then zipped as
 * Algorithm.zip with the signature Signed.ec, and Temp is deleted afterwards.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QUANEREX.Core.Tools.FileSigner
{
    class Program
    {
        static void Main(string[] args)
        {
            // This must come before any code touches Ionic.Zip types, because the resolve handler
            // only returns assemblies already loaded here.
            RegisterEmbeddedDlls();

            if (args.Length < 2)
            {
                PrintHelp();

                return;
            }

            string masterPath = "";
            string sitePath = "";
            string password = "";
            string resultingFolder = "";

            // Two layouts are accepted: "folder password [result]" with Master and Site under one
            // folder, or "master site password [result]". The layout is chosen by whether args[1]
            // is an existing directory.
            if (IsSingleFolderMode(args))
            {
                string path = args[0];

                password = args[1];

                if (args.Length == 3)
                {
                    resultingFolder = args[2];
                }

                sitePath = Path.Combine(path, "Site");
                masterPath = Path.Combine(path, "Master");
            }
            else
            {
                masterPath = args[0];
                sitePath = args[1];
                password = args[2];

                if (args.Length == 4)
                {
                    resultingFolder = args[3];
                }
            }

            if (string.IsNullOrEmpty(resultingFolder))
            {
                // The default result folder is the parent of the master folder. For
                // "C:\folder\Master\", the trailing separator is trimmed to "C:\folder\Master",
                // whose directory name is "C:\folder".
                resultingFolder = Path.GetDirectoryName(Path.GetFullPath(masterPath).TrimEnd(Path.DirectorySeparatorChar));
            }

            if (args.Length == 4)
            {
                resultingFolder = args[3];
            }

            if (!Directory.Exists(masterPath))
            {
                PrintErrorMsg(string.Format("The folder could not be found at '{0}'", masterPath));
                return;
            }

            if (!Directory.Exists(sitePath))
            {
                PrintErrorMsg(string.Format("The folder could not be found at '{0}'", sitePath));
                return;
            }

            try
            {
                List<Byte> pkcs12Data = new List<byte>();

                using (Stream pkcs12Stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QUANEREX.Core.Tools.FileSigner.siteSignCert.p12"))
                {
                    int i = pkcs12Stream.ReadByte();
                    while (i > -1)
                    {
                        pkcs12Data.Add((byte)i);
                        i = pkcs12Stream.ReadByte();
                    }
                }
                
                // An absolute path matters here: ZipUtil combines its argument with "Unzipping",
                // and Path.Combine returns a rooted second argument unchanged. So the ZipUtil
                // instances work directly in this folder and in Temp.
                resultingFolder = Path.GetFullPath(resultingFolder);
                string tempPath = Path.Combine(resultingFolder, "Temp");
                
                X509Certificate2 cert = new X509Certificate2(pkcs12Data.ToArray(), password);
                RSACryptoServiceProvider provider = cert.PrivateKey as RSACryptoServiceProvider;
                
                CreateZip(masterPath, tempPath, "Master", provider);
                CreateZip(sitePath, tempPath, "Site", provider, cert);
                
                ZipUtil util = new ZipUtil(resultingFolder);
                // The outer zip contains the contents of Temp: Master.zip, Master.ec, Site.zip and
                // Site.ec.
                util.AddDirectoryToZip(tempPath);
                byte[] algoZip = util.Pack();

                File.WriteAllBytes(Path.Combine(resultingFolder, "Algorithm.zip"), algoZip);
                
                SignZipFile(algoZip, resultingFolder, "Signed", provider);

                Directory.Delete(tempPath, true);
                Console.WriteLine("Your signed file is located at: " + resultingFolder);
            }
            catch (Exception err)
            {
                // Any failure from reading the certificate onward is reported here, and the
                // console then waits for Enter so the message stays visible.
                PrintErrorMsg("An error occured while signing the file. Details: " + err.Message);
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Hashes the zip bytes with SHA-1 and signs that hash with the RSA key, naming the
        /// algorithm by its OID. The raw signature is written as outputFileName plus ".ec" beside
        /// the zip.
        /// </summary>
        private static void SignZipFile(byte[] zipData, string outputPath, string outputFileName, RSACryptoServiceProvider provider)
        {
            SHA1Managed sha1Hash = new SHA1Managed();

            byte[] hashOfZip = sha1Hash.ComputeHash(zipData);

            byte[] signature = provider.SignHash(hashOfZip, CryptoConfig.MapNameToOID("SHA1"));

            File.WriteAllBytes(Path.Combine(outputPath, outputFileName + ".ec"), signature);
        }

        private static void CreateZip(string inputFolder, string outputPath, string outputFileName, RSACryptoServiceProvider provider, X509Certificate2 cert = null)
        {
            ZipUtil util = new ZipUtil(outputPath);
            util.AddDirectoryToZip(inputFolder);

            if (cert != null)
            {
                // Only the Site zip gets this entry. Exporting with X509ContentType.Cert yields
                // the public certificate without the private key, stored as Base64 text in
                // publicKey.key at the zip root.
                util.AddContentAsFileToZip("publicKey.key", Convert.ToBase64String(cert.Export(X509ContentType.Cert)));
            }

            byte[] bytes = util.Pack();

            if (cert != null)
            {
                // AddContentAsFileToZip wrote the key file into the ZipUtil base path, which
                // equals outputPath here because outputPath is absolute. The file is removed once
                // packed so it is not picked up again when Temp is zipped.
                File.Delete(Path.Combine(outputPath, "publicKey.key"));
            }

            File.WriteAllBytes(Path.Combine(outputPath, outputFileName + ".zip"), bytes);

            SignZipFile(bytes, outputPath, outputFileName, provider);
        }

        private static void PrintErrorMsg(string errorMsg)
        {
            Console.WriteLine(errorMsg);
        }

        private static void RegisterEmbeddedDlls()
        {
            string dllName = "QUANEREX.Core.Tools.FileSigner.Ionic.Zip.dll";

            EmbeddedAssembly.Load(dllName, "Ionic.Zip.dll");
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // ResolveEventArgs.Name is the requested full display name, and only an exact match
            // with a loaded assembly's FullName is returned.
            return EmbeddedAssembly.Get(args.Name);
        }

        private static void PrintHelp()
        {
            Console.WriteLine("This executable creates a signed hash file that can be used to verify the creator and that the file was not tampered with during transport. You have two options:");
            Console.WriteLine("First option:");
            Console.WriteLine("{Path of a folder contains a \"Master\" and a \"Site\" folder, which contains your algorithm}");
            Console.WriteLine("{Password}");
            Console.WriteLine("{ResultDirectory} - optional. If not provided puts result in same folder as zip file");
            Console.WriteLine("Example: QUANEREX.Core.Tools.FileSigner C:\\folder SomePassword ");
            Console.WriteLine("");
            Console.WriteLine("Second option:");
            Console.WriteLine("{Path of a folder contains the master algorithm}");
            Console.WriteLine("{Path of a folder contains the site algorithm}");
            Console.WriteLine("{Password}");
            Console.WriteLine("{ResultDirectory} - optional. If not provided puts result in same folder as zip file");
            Console.WriteLine("Example: QUANEREX.Core.Tools.FileSigner C:\\folder\\Master\\ C:\\folder\\Site\\ SomePassword ");
        }

        /// <summary>
        /// If args[1] is not an existing directory it is taken as the password, so "C:\folder
        /// SomePassword" selects single-folder mode.
        /// </summary>
        private static bool IsSingleFolderMode(string[] args)
        {
            string sitePath = args[1];

            if (!Directory.Exists(sitePath))
            {
                return true;
            }

            return false;
        }
    }
}
