/*
 * Provides static helpers and an I_CommonClass implementation for setup code: detecting a 64-bit
 * machine, trimming NUL-terminated strings, patching values into a web.config, escaping XML text,
 * and looking up localized resource strings. Each public string entry point first passes its input
 * through RemoveWhiteSpace, so text is cut at the first NUL. Resource lookups all go through
 * ReplaceNewlineReturnInFormatString, which turns escaped sequences into real control characters.
 * SetCultureInfoID changes the current thread's UI culture, which later ResourceManager.GetString
 * calls use. TryReadFile retries reads of locked files and relies on IsFileLocked to tell lock
 * errors from other IO failures.
 */
using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using System.Xml;
using Microsoft.Win32;

namespace Installer.InstallTools
{
   
    public class CommonClass : I_CommonClass
    {  

        /// <summary>
        /// This method determine the machine type, x64 or x86. 
        /// </summary>
        /// <returns>true for x64 and false for not (other wise it is x86).</returns>
        public static  bool osType64bit
        {
            get
            {
                // The machine-wide environment block is read from the registry rather than from
                // the process environment.
                using (RegistryKey registryKeyProperties = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
                {
                    string machineType = (string)registryKeyProperties.GetValue("PROCESSOR_ARCHITECTURE");
                    // Only the exact value "x86" counts as 32-bit; any other value, such as
                    // "AMD64", makes the property return true.
                    if (machineType.Equals("x86"))
                        return false;
                    return true;
                }
            }
        }
        /// <summary>
        /// This function will remove the  \0  characters and all the after characters from a string. 
        /// </summary>     
        /// <param name="value">The string to be worked on.</param>
        /// <returns>the result string.</returns>
        public static string RemoveWhiteSpace(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            // Everything from the first NUL onward is dropped. For example, "abc\0xyz" becomes
            // "abc".
            int indexOfNul = value.IndexOf('\0'); // '\0' == NUL.        

            // A NUL at index 0 gives an empty string.
            if (indexOfNul >= 0)
            {
                return value.Substring(0, indexOfNul);
            }
            return value;
        }
        /// <summary>
        /// Turns the literal two-character escapes "\r", "\n" and "\t" from resource text into real
        /// control characters. All three kinds are converted, in that order.
        /// </summary>
        private static string ReplaceNewlineReturnInFormatString(string inputFormatString)
        {
            // ResourceManager.GetString returns null for a missing key, so a missing resource ends
            // up here, is logged, and yields an empty string instead of an exception.
            if (inputFormatString == null || inputFormatString == string.Empty)
            {
                SetupLog.Write("Empty string passed to ReplaceNewlineReturnInFormatString");
                return string.Empty;
            }

            string orgInputFormatString = inputFormatString;

            if (orgInputFormatString.Contains("\\r"))
            {
                // Splitting on the two-character text and rejoining with the real character gives
                // one separator per piece. For "a\\rb", the pieces are ["a","b"], the joined text
                // is "a\rb\r", and the trailing character is then cut off.
                String[] stringArray = orgInputFormatString.Split(new[]{"\\r"}, StringSplitOptions.None);
                string finalString ="";

                foreach (var str in stringArray)
                {
                    finalString = finalString + str + "\r";
                }
                orgInputFormatString = finalString.Substring(0,finalString.Length-1);
            }
            if (orgInputFormatString.Contains("\\n"))
            {
                String[] stringArray = orgInputFormatString.Split(new[] { "\\n" }, StringSplitOptions.None);
                string finalString = "";

                foreach (var str in stringArray)
                {
                    finalString = finalString + str + "\n";
                }
                orgInputFormatString = finalString.Substring(0, finalString.Length - 1);
            }
            if (orgInputFormatString.Contains("\\t"))
            {
                String[] stringArray = orgInputFormatString.Split(new[] { "\\t" }, StringSplitOptions.None);
                string finalString = "";

                foreach (var str in stringArray)
                {
                    finalString = finalString + str + "\t";
                }
                // This is the last conversion, so it returns directly.
                return finalString.Substring(0, finalString.Length - 1);
            }
            return orgInputFormatString;
        }

        public bool UpdateWebConfig(string fileName, string custName, string companyName, string virtualRoot) 
        {
            try
            {
                fileName = RemoveWhiteSpace(fileName);
                // The file is read with the lock-retry logic. Any failure here or later in the
                // method is caught below and reported as false.
                string content = TryReadFile(fileName);

                custName = RemoveWhiteSpace(custName);
                companyName = RemoveWhiteSpace(companyName);
                virtualRoot = RemoveWhiteSpace(virtualRoot);

                // These must be url encoded to keep all characters that the user may choose. Tested double quote
                custName = HttpUtility.UrlEncode(custName);
                // URL encoding turns, for example, a space into "+" and a double quote into "%22".
                // The virtual root is not encoded.
                companyName = HttpUtility.UrlEncode(companyName);
                
                // Each Replace needs an exact text match, including the leading tabs, quoting and
                // "Not set." placeholders. If the file differs, that line is left unchanged
                // without any error.
                content = content.Replace("<add key=\"Customer Name\" value=\"Not set.\"/>", "<add key=\"Customer Name\" value=\"" + custName + "\"/>");
                // The placeholder "Customer ID" entry is rewritten as a "Company Name" key
                // carrying the company name.
                content = content.Replace("\t\t<add key=\"Customer ID\" value=\"Not set.\"/>", "\t\t<add key=\"Company Name\" value=\"" + companyName + "\"/>");
                content = content.Replace("\t\t<add key=\"CommonFiles\" value=\"/IONEEM/webcontrols\"/>", "\t\t<add key=\"CommonFiles\" value=\"/" + virtualRoot + "/webcontrols\"/>");     
                content = content.Replace("\t\t<add key=\"CommonFiles\" value=\"/IONEEM/webcontrols\"/>", "\t\t<add key=\"CommonFiles\" value=\"/" + virtualRoot + "/webcontrols\"/>");

                // The whole file is rewritten with the patched content.
                File.WriteAllText(fileName, content);
            }
            catch
            {
                return false;
            }
            return true;
        }      

        public string UrlEncodeString(string str)
        {
            str = RemoveWhiteSpace(str);
            // Escape out any Xml elements
            str = str.Replace("&", "&amp;");
            str = str.Replace("<", "&lt;");
            str = str.Replace(">", "&gt;");
            str = str.Replace("'", "&apos;");
            str = str.Replace("\"", "&quot;");
            return str;
        }
       
        public string GetGeneralString(string strName)
        {
            strName = RemoveWhiteSpace(strName);
            // This is the only lookup that checks the ResourceManager before calling it.
            if (InstResources.ResourceStrings.ResourceManager == null)
            {
                throw new Exception("GeneralStrings.ResourceManager is null object");
            }
            try
            {
                // The lookup uses the thread's current UI culture, as set by SetCultureInfoID.
                return ReplaceNewlineReturnInFormatString(InstResources.ResourceStrings.ResourceManager.GetString(strName));
            }
            catch (MissingManifestResourceException Mex)
            {
                throw new Exception("GeneralStrings Possible miss a string " + strName + " in resource : Exception " + Mex.Message, Mex);
            }
        }
        
        public string GetISDialogString(string strName)
        {
            strName = RemoveWhiteSpace(strName);
            
            try
            {
                // This uses the same resource set as GetGeneralString and differs only in the
                // exception messages.
                return ReplaceNewlineReturnInFormatString(InstResources.ResourceStrings.ResourceManager.GetString(strName));
            }
            catch (ArgumentNullException AEX)
            {
                throw new Exception("GetISDialogString. InstallShieldDialogs has null resource. Exception is " + AEX.Message, AEX);
            }
            catch (MissingManifestResourceException Mex)
            {
                throw new Exception("GetISDialogString. InstallShieldDialogs Possible miss a string " + strName + " in resource : Exception " + Mex.Message, Mex);
            }
        }
        
        public string GetInstallerSetupLogString(string strName)
        {
            strName = RemoveWhiteSpace(strName);
            
            try
            {
                return ReplaceNewlineReturnInFormatString(InstResources.ResourceStrings.ResourceManager.GetString(strName));
            }
            catch (ArgumentNullException AEX)
            {
                throw new Exception("GetInstallerSetupLogString. InstallerErrors.ResourceManager is null", AEX);
            }
            catch (MissingManifestResourceException Mex)
            {
                throw new Exception("GetInstallerSetupLogString. InstallerErrors may miss this string " + strName + " in resource : Exception " + Mex.Message, Mex);
            }
        }
        
        public string GetLogString(string strName)
        {
            strName = RemoveWhiteSpace(strName);
            
            try
            {
                // This reads from the separate LogStrings resource set rather than the general
                // resource strings.
                return ReplaceNewlineReturnInFormatString(LogStrings.ResourceManager.GetString(strName));
            }
            catch (ArgumentNullException AEX)
            {
                throw new Exception("GetLogString. LogStrings.ResourceManager is null", AEX);
            }
            catch (MissingManifestResourceException Mex)
            {
                throw new Exception("GetLogString. LogStrings may miss this string " + strName + " in resource : Exception " + Mex.Message, Mex);
            }
        }
                             
        public string GetLogString(string strName, params object[] Args)
        {
            // The resource text acts as a composite format string. Its {0}, {1} placeholders are
            // filled from Args, and a missing argument makes string.Format throw FormatException.
            return string.Format(GetLogString(strName), Args);
        }
        
        public void SetCultureInfoID(int langID)
        {
            // The value is a Windows LCID. An unknown ID makes the CultureInfo constructor throw.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(langID);
        }       
      
        /// <summary>
        /// Returns the contents of the file as a string. Deals with IOExceptions
        /// that may be thrown when reading the file
        /// IO Exception will be rethrown if the error is not because the file is locked
        /// </summary>
        /// <param name="fullFilePath">Complete file path</param>
        public static string TryReadFile(string fullFilePath)
        {
            // The file is read up to five times with a five-second pause after each locked
            // attempt, so the method waits at most about 25 seconds before giving up.
            int maxTries = 5;
            int iTry = 0;
            Exception ex = null;
            while (iTry < maxTries)
            {
                try
                {
                    return File.ReadAllText(fullFilePath);
                }
                catch (IOException fileEx)
                {
                    if (IsFileLocked(fileEx))
                    {
                        ex = fileEx;
                        iTry++;
                        SetupLog.Write(string.Format(LogStrings.Installation_FileLockedAttempt, fullFilePath));
                        Thread.Sleep(5000);
                    }
                    else
                    { 
                        // IO errors other than lock violations are rethrown at once, without
                        // retrying.
                        throw;                    
                    }
            
                }
            }
            // This is reached only when every attempt failed with a lock error, and it throws the
            // last of those exceptions.
            throw ex;
        }

        private static bool IsFileLocked(IOException exception)
        {
            // The low 16 bits of the HRESULT hold the Win32 error code. For example, 0x80070020 &
            // 0xFFFF = 32, which is ERROR_SHARING_VIOLATION; 33 is ERROR_LOCK_VIOLATION.
            int errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
            return errorCode == 32 || errorCode == 33;
        }
    }
}
