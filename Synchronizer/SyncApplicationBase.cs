/*
 * Shared static helpers for console synchronization tools: license checks, argument parsing and a
 * console header. License files sit beside the executable: either a per-application domain file or
 * a per-user file named after the lowercased username. Chosen lines of these files are decrypted
 * with Encryption.TDESDecrypt, using keys built from a fixed prefix, the app ID (and the username)
 * and characters picked from the se or de tables. IsLicensed stores the decrypted licensee name in
 * the static _licensename, which GetLicenseInfo returns. That value therefore reflects the most
 * recent IsLicensed call.
 */
using System;
using System.IO;
using System.Reflection;
using ConsoleWriter;
using EncryptionService;

namespace Synchronizer
{
    /// <summary>
    /// This class holds base functionality that any console synchronization application may require.
    /// </summary>
    public class SyncApplicationBase
    {
        /// <summary>
        /// Written only by IsLicensed and shared across all callers. It keeps its last value even
        /// when a later check fails partway.
        /// </summary>
        protected static string _licensename;

        /// <summary>
        /// Determine if this is a delayed license based on app ID and return the
        /// license info.
        /// </summary>
        /// <param name="appid"></param>
        /// <returns></returns>
        public static bool IsDelayedLicensed(string appid)
        {
            // Only checks that "<appid>_domain.lic" exists in the executable's folder; the
            // contents are not read.
            return File.Exists(ApplicationPath() + "\\" + appid + "_domain.lic");
        }

        /// <summary>
        /// Get more information about the current licensee if the license is applicable.
        /// </summary>
        /// <param name="appid"></param>
        /// <returns></returns>
        public static string GetDomainLicenseInfo(string appid)
        {
            // Stays empty when no domain license file exists, so callers get "" rather than an
            // exception in that case.
            string delayedLicInfo = "";

            if (IsDelayedLicensed(appid) == true)
            {
                // Any failure is replaced by a generic Exception, including a missing line, an I/O
                // error or a failed decryption. The original exception detail is lost.
                try
                {
                    // Open the file
                    FileStream stream = new FileStream(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + appid + "_domain.lic", FileMode.Open, FileAccess.Read);
                    // Create reader
                    StreamReader reader = new StreamReader(stream);
                    // Handle the different sections
                    reader.ReadLine(); // Key
                    reader.ReadLine(); // Type
                    reader.ReadLine(); // Date
                    reader.ReadLine(); // Lic
                    // The fifth line holds the encrypted domain licence info; the four lines
                    // before it are skipped unread.
                    string deli = reader.ReadLine();
                    // Close the file
                    stream.Close();
                    string key = deli;

                    // The key is the literal prefix, then the app ID, then a fixed sequence of
                    // characters picked from the de table by index.
                    delayedLicInfo = Encryption.TDESDecrypt(key, "company" + appid + de[12] + de[8] + de[22] + de[27] + de[43] + de[43] + de[41] + de[51] + de[52] + de[25] + de[8] + de[9] + de[13] + de[19] + de[6] + de[47] + de[13]);
                }
                catch (Exception)
                {
                    throw new Exception("Invalid domain license found. Remove " + appid + "_domain.lic to start with Trial license.");
                }
            }

            return delayedLicInfo;

        }

        /// <summary>
        /// Determine if this is a regular license based on the gw username and the appID and return the license info.
        /// </summary>
        /// <param name="gwusername"></param>
        /// <param name="appid"></param>
        /// <returns></returns>
        public static bool IsLicensed(string gwusername, string appid)
        {
            // Keeps this initial value unless decryption completes. The final comparison then
            // depends on gwusername being compared against it.
            string userlic = "////@\\\\@////@\\\\";
            string secretKey = "";
            string finpass = "";

            DateTime timebomb = new DateTime(2099, 12, 31);

            // Lowercased so the file name and the key text agree no matter how the user typed the
            // name.
            gwusername = gwusername.ToLower();
            // Only FileNotFoundException and ArgumentNullException are caught below. Other
            // exceptions, such as a failed decryption, propagate to the caller.
            try
            {
                // Open the file
                FileStream stream = new FileStream(ApplicationPath() + "\\" + gwusername + ".lic", FileMode.Open, FileAccess.Read);
                // Create reader
                StreamReader reader = new StreamReader(stream);
                // Handle the different sections
                reader.ReadLine(); // Key
                // The file holds six lines in a fixed order. Only lines two to four are used: the
                // checksum, the licence and the licensee name. ReadLine returns null when the file
                // is shorter.
                string chek = reader.ReadLine(); // Check
                string lik = reader.ReadLine(); // Lic
                string lins = reader.ReadLine(); // licensename
                reader.ReadLine(); // Type
                reader.ReadLine(); // Date

                // Close the file
                stream.Close();

                // When the check fails, the message is written but userlic stays at its initial
                // value, so the method returns false.
                if (timebomb >= DateTime.Now)
                {

                    //--------------------------------------------------------------------------//
                    // check
                    finpass = Encryption.TDESDecrypt(chek, "checksum" + appid + se[2] + se[8] + se[12] + se[52] + se[25] + se[8] + se[9] + se[13] + se[27] + se[65] + se[33] + se[13] + se[51] + se[19] + se[16] + se[47] + se[3]);


                    //- lic
                    Encryption.TDESDecrypt(lik, "lic" + gwusername + appid + se[2] + se[8] + se[22] + se[52] + se[35] + se[8] + se[9] + se[13] + se[27] + se[65] + se[43] + se[11] + se[51] + se[19] + se[6] + se[47] + se[3]);


                    //- lic 
                    secretKey = Encryption.TDESDecrypt(lik, "lic" + gwusername + appid + se[2] + se[8] + se[22] + se[52] + se[35] + se[8] + se[9] + se[13] + se[27] + se[65] + se[43] + se[11] + se[51] + se[19] + se[6] + se[47] + se[3]);

                    //- licensename     
                    _licensename = Encryption.TDESDecrypt(lins, "licensename" + appid + se[2] + se[8] + se[12] + se[52] + se[35] + se[8] + se[9] + se[13] + se[27] + se[65] + se[33] + se[11] + se[51] + se[19] + se[6] + se[47] + se[3]);


                    // The fixed suffix is appended here and also to gwusername in the return
                    // expression, so the test reduces to secretKey equal to the lowercased
                    // username.
                    userlic = secretKey + "19781108";
                }
                else
                    ConsoleWriter.CWriter.Write("License has expired!");
            }
            catch (FileNotFoundException)
            {
                // no license!
            }
            catch (ArgumentNullException)
            {
                // license file corrupt or not for this app?
            }
            // Both conditions must hold. The decrypted licence must equal the username, and the
            // decrypted name followed by the licence must equal the decrypted checksum. For
            // example, for user "abc" and licensee "X", the checksum must decrypt to "Xabc".
            return (userlic == gwusername + "19781108" && _licensename + secretKey == finpass);          
        }
        
        /// <summary>
        /// Get more information about the current licensee if the license is applicable.
        /// </summary>
        /// <param name="gwusername"></param>
        /// <param name="appid"></param>
        /// <returns></returns>
        public static string GetLicenseInfo(string gwusername, string appid)
        {
            // Text returned when the user check fails.
            string licInfo = "No personal license found";

            // Calling IsLicensed also refreshes _licensename, which is read straight after.
            if (IsLicensed(gwusername, appid) == true)
            {
                licInfo = _licensename;
            }
            return licInfo;
        }

        /// <summary>
        /// A character table indexed by IsLicensed to build its decryption keys. The indices used
        /// go up to 65, so the table must have at least 66 characters.
        /// </summary>
        private static char[] se = "KEY_PLACEHOLDER_KEY_PLACEHOLDER_KEY_PLACEHOLDER_KEY_PLACEHOLDER_KEY_".ToCharArray();

        /// <summary>
        /// A character table indexed by GetDomainLicenseInfo for its key. The indices used go up to
        /// 52.
        /// </summary>
        private static char[] de = "KEY_PLACEHOLDER_KEY_PLACEHOLDER_KEY_PLACEHOLDER_KEY_PLACEHOLDER_KEY_".ToCharArray();

        /// <summary>
        /// Display explanation on how to use arguments. Do not forget to override this.
        /// </summary>
        protected static void ShowExplanation()
        {

        }

        /// <summary>
        /// Gets the complete path to the application. Which is the path to the .exe file, and subsequently the neccesary 
        /// resources such as icons and libs.
        /// </summary>
        /// <returns></returns>
        public static string ApplicationPath()
        {
            // Gives the folder of the executing assembly, without a trailing separator. Callers
            // therefore add "\\" before file names.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }


        /// <summary>
        /// Helper function to extract named arguments from the command line.
        /// </summary>
        /// <param name="argument"></param>
        /// <param name="prefix"></param>
        /// <param name="target"></param>
        protected static void GetArgument(string argument, string prefix, ref string target)
        {
            // Takes at most five characters, so arguments shorter than five are compared whole.
            string apre = argument.Substring(0, Math.Min(5, argument.Length));

            // Comparison is case-insensitive. The value always starts at offset 5, which lines up
            // only when the prefix is three characters long; for example, "-usr=bob" with prefix
            // "usr" yields "bob".
            if (apre.ToLower() == "-" + prefix.ToLower() + "=")
            {
                // target is left unchanged when the prefix does not match, so callers can preset a
                // default.
                target = argument.Substring(5, argument.Length - 5);
            }

        }

        /// <summary>
        /// Helper function to extract boolean from the command line.
        /// </summary>
        /// <param name="argument"></param>
        /// <param name="prefix"></param>
        /// <param name="target"></param>
        protected static void GetBoolArgument(string argument, string prefix, ref bool target)
        {
            // Same prefix rule as GetArgument: a three-character prefix and a value starting at
            // offset 5.
            string apre = argument.Substring(0, Math.Min(5, argument.Length));

            if (apre.ToLower() == "-" + prefix.ToLower() + "=")
            {
                // Boolean.Parse accepts "true" or "false" in any case and throws FormatException
                // for anything else. That exception is left to the caller.
                target = Boolean.Parse(argument.Substring(5, argument.Length - 5));
            }

        }

        public static void ConsoleHeader(Assembly assembly, string appDesc)
        {
            // Trim removes the trailing space when appDesc is empty.
            string versionStr = (assembly.GetName().Name + " " + appDesc).Trim() + ". (C) Copyright 2011-" + DateTime.Now.Year + ", Pat Example - All rights reserved.";

            System.Console.WriteLine(versionStr);
            // The underline length is computed from versionStr, so it always matches the title
            // width.
            System.Console.WriteLine(new String('-', versionStr.Length));
            CWriter.Write("Version", "{0} {1}", assembly.GetName().Name, assembly.GetName().Version.ToString());
        }
    }
}
