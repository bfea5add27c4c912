/*
 * Builds a machine fingerprint string from WMI properties of the processor, BIOS, disk drive and
 * baseboard. The values go into a labelled multi-line text, and the text's hash is returned as
 * uppercase hex. Each WMI lookup returns the first non-null value among a class's instances, or an
 * empty string. A missing property therefore shifts the fingerprint instead of causing an error.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// http://stackoverflow.com/questions/141224/is-there-a-good-way-to-determine-a-strong-system-id-in-net
    /// </summary>
    static class HardwareIdHelper
    {
        /// <summary>
        /// The labels, their order, the newlines and the "TAC-CS" suffix are all hashed. Changing
        /// any of them changes every id this produces.
        /// </summary>
        public static string GetHardwareId()
        {
            var identity =
                "CPU >> " + CpuId() + "\n" +
                "BIOS >> " + BiosId() + "\n" +
                "DISK >> " + DiskId() + "\n" +
                "BASE >> " + BaseId() + "\n" +
                "TAC-CS";
            return GetHash(identity);
        }

        /// <summary>
        /// Each hash byte becomes two uppercase hex digits, so 0x0A becomes "0A". The capacity of
        /// 64 fits a 32-byte hash exactly.
        /// </summary>
        private static string GetHash(string s)
        {
            using (var sha256 = new OwnSha256CryptoServiceProvider())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder(64);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        #region HardwareIDUtils

        /// <summary>
        /// The four values are joined with no separator, and each lookup is independent. When
        /// several drives exist, Model and Signature may come from different instances.
        /// </summary>
        private static string DiskId()
        {
            return GetWmiIdentifier("Win32_DiskDrive", "Model")
                + GetWmiIdentifier("Win32_DiskDrive", "Manufacturer")
                + GetWmiIdentifier("Win32_DiskDrive", "Signature")
                + GetWmiIdentifier("Win32_DiskDrive", "TotalHeads");
        }

        private static string BaseId()
        {
            return GetWmiIdentifier("Win32_BaseBoard", "Model")
                + GetWmiIdentifier("Win32_BaseBoard", "Manufacturer")
                + GetWmiIdentifier("Win32_BaseBoard", "Name")
                + GetWmiIdentifier("Win32_BaseBoard", "SerialNumber");
        }

        private static string BiosId()
        {
            return GetWmiIdentifier("Win32_BIOS", "Manufacturer")
                + GetWmiIdentifier("Win32_BIOS", "IdentificationCode")
                + GetWmiIdentifier("Win32_BIOS", "SerialNumber");
        }

        /// <summary>
        /// MaxClockSpeed is appended only when UniqueId and ProcessorId are both empty. With those
        /// empty and Name "X", the result is "X" followed by the clock speed.
        /// </summary>
        private static string CpuId()
        {
            //Uses first CPU identifier available in order of preference      
            //Don't get all identifiers, as very time consuming                   
            string retVal = GetWmiIdentifier("Win32_Processor", "UniqueId");

            if (retVal == "") //If no UniqueID, use ProcessorID
            {
                retVal = GetWmiIdentifier("Win32_Processor", "ProcessorId");

                if (retVal == "") //If no ProcessorId, use Name
                {
                    retVal = GetWmiIdentifier("Win32_Processor", "Name");

                    if (retVal == "") //If no Name, use Manufacturer
                    {
                        retVal = GetWmiIdentifier("Win32_Processor", "Manufacturer");
                    }

                    retVal += GetWmiIdentifier("Win32_Processor", "MaxClockSpeed");
                }
            }

            return retVal;
        }

        //Return Hardware Info

        private static string GetWmiIdentifier(string wmiClass, string wmiProperty)
        {
            // An empty result means no instance had a non-null value. An instance whose value's
            // ToString is empty also leaves the search running.
            var result = "";
            using (var mc = new ManagementClass(wmiClass))
            {
                using (ManagementObjectCollection moc = mc.GetInstances())
                {
                    foreach (ManagementObject mo in moc)
                    {
                        // Disposing inside the loop releases every enumerated instance, including
                        // those skipped and the one left by break.
                        using (mo)
                        {
                            if (result == "")
                            {
                                try
                                {
                                    // The indexer can throw for a property the class lacks. The
                                    // catch skips that instance and moves on to the next.
                                    var wmiObject = mo[wmiProperty];
                                    if (wmiObject != null)
                                    {
                                        result = wmiObject.ToString();
                                        break;
                                    }
                                }
                                catch
                                {
                                    //do nothing, but remember to dispose mo
                                }
                            }
                        }
                    }

                    return result;
                }
            }
        }

        #endregion
    }
}
