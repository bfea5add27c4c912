// Portal stand-in: makes the update zips a site serves. Each holds one assembly, named as the core
// (BelvoVik.Tac.ClientServices.Core.dll) at version 2.0.0.0: TAC-CS-2.0.0.0.zip signed with
// osslsigncode by the stand-in code-signing certificate (stubs/pki, under the stand-in root),
// TAC-CS-2.0.0.0-unsigned.zip not signed, TAC-CS-2.0.0.0-altered.zip signed and then altered.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Ionic.Zip;

namespace StandIn.Portal
{
    public static class Updates
    {
        public const string AssemblyFileName = "BelvoVik.Tac.ClientServices.Core.dll";
        public const string SignedZip = "TAC-CS-2.0.0.0.zip";
        public const string UnsignedZip = "TAC-CS-2.0.0.0-unsigned.zip";
        public const string AlteredZip = "TAC-CS-2.0.0.0-altered.zip";

        /// <summary>
        /// Writes the unsigned, the signed and the altered assembly (unsigned.dll, signed.dll, altered.dll)
        /// and their zips into the folder.
        /// </summary>
        public static void Make(string folder)
        {
            Directory.CreateDirectory(folder);
            var name = new AssemblyName(Path.GetFileNameWithoutExtension(AssemblyFileName)) { Version = new Version(2, 0, 0, 0) };
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
            builder.DefineDynamicModule(name.Name, "unsigned.dll");
            builder.Save("unsigned.dll");

            string certificate = Extract("codesign.pem", folder);
            string key = Extract("codesign.key", folder);
            string signed = Path.Combine(folder, "signed.dll");
            File.Delete(signed);

            using (Process sign = Process.Start(new ProcessStartInfo("osslsigncode",
                "sign -certs \"" + certificate + "\" -key \"" + key + "\" -h sha256 -in \"" + Path.Combine(folder, "unsigned.dll") + "\" -out \"" + signed + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                sign.StandardOutput.ReadToEnd();
                sign.WaitForExit();

                if (sign.ExitCode != 0)
                {
                    throw new InvalidOperationException("osslsigncode could not sign the update.");
                }
            }

            File.Delete(certificate);
            File.Delete(key);
            Zip(Path.Combine(folder, SignedZip), signed);
            Zip(Path.Combine(folder, UnsignedZip), Path.Combine(folder, "unsigned.dll"));

            // One byte of the code, which the signature's digest covers, changed after signing.
            byte[] altered = File.ReadAllBytes(signed);
            altered[0x300] ^= 0xFF;
            File.WriteAllBytes(Path.Combine(folder, "altered.dll"), altered);
            Zip(Path.Combine(folder, AlteredZip), Path.Combine(folder, "altered.dll"));
        }

        private static void Zip(string zipPath, string assemblyPath)
        {
            using (var zip = new ZipFile())
            {
                zip.AddEntry(AssemblyFileName, File.ReadAllBytes(assemblyPath));
                zip.Save(zipPath);
            }
        }

        private static string Extract(string resource, string folder)
        {
            string path = Path.Combine(folder, resource);

            using (Stream stream = typeof(Updates).Assembly.GetManifestResourceStream(resource))
            using (FileStream file = File.Create(path))
            {
                stream.CopyTo(file);
            }

            return path;
        }
    }
}
