/*
 * Loads managed assemblies stored as embedded resources of the running assembly and keeps them in
 * a static dictionary keyed by full name, so an AssemblyResolve handler can return them through
 * Get. Load must run before the runtime first asks for an assembly, because Get only finds what
 * Load already stored.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;

public class EmbeddedAssembly {
    static Dictionary<string, Assembly> _dic;

    public static void Load(string embeddedResource, string fileName) {
        if (_dic == null) {
            _dic = new Dictionary<string, Assembly>();
        }

        byte[] ba = null;
        Assembly asm;

        Assembly curAsm = Assembly.GetExecutingAssembly();
        using (Stream stm = curAsm.GetManifestResourceStream(embeddedResource)) {
            if (stm == null) {
                throw new Exception(embeddedResource + " is not found in Embedded Resources.");
            }

            ba = new byte[(int)stm.Length];
            stm.Read(ba, 0, (int)stm.Length);
            try {
                // Loading from the byte array needs no file on disk; if it throws, the catch
                // writes the same bytes to the temp folder and loads from that file instead.
                asm = Assembly.Load(ba);
                _dic.Add(asm.FullName, asm);
                return;
            }
            catch {
                //--Fall back on plan B
                bool fileOk = false;
                string tempFile = "";

                using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider()) {
                    string fileHash = BitConverter.ToString(sha1.ComputeHash(ba)).Replace("-", string.Empty);

                    tempFile = Path.GetTempPath() + fileName;

                    if (File.Exists(tempFile)) {
                        byte[] bb = File.ReadAllBytes(tempFile);
                        string fileHash2 = BitConverter.ToString(sha1.ComputeHash(bb)).Replace("-", string.Empty);

                        // The hashes are compared as uppercase hex strings without dashes; a match
                        // means a file left by an earlier run holds the same bytes, so it is
                        // reused without being rewritten.
                        if (fileHash == fileHash2) {
                            fileOk = true;
                        }
                        else {
                            fileOk = false;
                        }

                    }
                    else {
                        fileOk = false;
                    }
                }

                if (!fileOk) {
                    File.WriteAllBytes(tempFile, ba);
                }

                asm = Assembly.LoadFile(tempFile);
                _dic.Add(asm.FullName, asm);
                return;
            }
        }
    }

    /// <summary>
    /// Returns the stored assembly only for an exact full-name match. It returns null when nothing
    /// has been loaded yet or the name is unknown, which for an AssemblyResolve handler lets the
    /// lookup fail as usual.
    /// </summary>
    public static Assembly Get(string assemblyFullName){
        if(_dic == null || _dic.Count == 0){
            return null;
        }

        if(_dic.ContainsKey(assemblyFullName)){
            return _dic[assemblyFullName];
        }

        return null;
    }

}
