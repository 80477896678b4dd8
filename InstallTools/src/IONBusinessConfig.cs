using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Xml;
using System.Web;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Interop.PMLProductInfo;
using Interop.PMLCrypto;

namespace Installer.InstallTools
{
    public partial class IONBusinessConfig : I_IONBusinessConfig
    {
        /// <summary>
        /// Used by SetDBFolderPerms and AreEnterpriseServicesStopped. Most public methods in this
        /// class log and report failure through their return value, false or an empty string,
        /// instead of throwing.
        /// </summary>
        WinUtilities winUtils = null;
        public IONBusinessConfig()
        {
            
            winUtils = new WinUtilities();
        }

        /// <summary>
        /// Method to check if a Microsoft product is installed and version supported
        /// </summary>
        /// <param name="regPath">Value for LookFor</param>
        /// <param name="targetVersion">Value to look for</param>
        /// <param name="targetServicePack">Value to look for</param>
        /// <returns>True if the Microsoft Version is of the desired version, else false if the LookFor Registry path does not exist or if the Microsoft 
        /// Registry entry does not match the value sent</returns>
        public bool CheckSupportedVersion(string regPath, string targetVersion, string targetServicePack)
        {
            try
            {
                bool acceptHigher = false;
                // A '*' anywhere in targetVersion means "this version or higher". It is stripped
                // before the list is split, so "10.0*" is tested as "10.0".
                if (targetVersion.Contains("*"))
                {
                    targetVersion = targetVersion.Replace("*", "");
                    acceptHigher = true;
                }

                RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath);

                if (key != null)
                {
                    string[] supportedVersions = targetVersion.Split(',');
                    string[] versions = key.GetSubKeyNames();

                    foreach (string s in versions)
                    {
                        foreach (string v in supportedVersions)
                        {
                            SetupLog.Write("RegKey:" + s);
                            SetupLog.Write("TargetVersion:" + targetVersion);

                            // Subkey names must equal a list entry exactly. The list is split on
                            // commas without trimming, so "10.0, 11.0" looks for " 11.0" with a
                            // leading space.
                            if (s == v)
                            {
                                SetupLog.Write("Version match :" + s);
                                if (targetServicePack != string.Empty)
                                {
                                    SetupLog.Write("ServicePack Target :" + targetServicePack);
                                    // The ServicePack value must parse as an integer. A missing or
                                    // non-numeric value throws, and the outer handler returns
                                    // false.
                                    string sPack = key.OpenSubKey(s).GetValue("ServicePack").ToString();
                                    if (Convert.ToInt32(sPack) >= Convert.ToInt32(targetServicePack))
                                    {
                                        SetupLog.Write("Match found:" + s + " Service Pack " + targetServicePack);
                                        return true;
                                    }
                                }
                                else
                                {
                                    SetupLog.Write("Match found:" + s);
                                    return true;
                                }
                            }
                            else if (acceptHigher)
                            {
                                SetupLog.Write("Check for higher versions");
                                try
                                {
                                    // Compared as versions, so "10.0" is higher than "9.0"; a name that is
                                    // no version is logged and skipped.
                                    int compare = new Version(s).CompareTo(new Version(v));
                                    if (compare == 0)
                                    {
                                        SetupLog.Write("Match found:" + s);
                                        return true;
                                    }
                                    else if (compare > 0)
                                    {
                                        SetupLog.Write("Match found:" + s);
                                        return true;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    SetupLog.Write("CheckSupportedVersion: " + ex.ToString());
                                }
                            }
                        }
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                SetupLog.Write("CustomActionException: " + ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Returns true with an empty installDir when the registry key is absent. On an exception
        /// it returns false and installDir holds the exception text, which SetDBFolderPerms appends
        /// to its message.
        /// </summary>
        private bool GetInstallDir(out string installDir)
        {
            installDir = string.Empty;
            try
            {
                string key = "Software\\Zallanex Electric\\ION Enterprise\\6.0";
                RegistryKey ionKey = Registry.LocalMachine.OpenSubKey(key, true);
                if (ionKey != null)
                {
                    installDir = ionKey.GetValue("Location").ToString();
                }
            }
            catch (Exception ex)
            {
                installDir = ex.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Method to determine if a product is currently installed.
        /// </summary>
        /// <returns>"True" if IONEnterprise 6.0 is already installed.  Otherwise returns "False"</returns>
        public bool IsProductInstalled()
        {
            // Installed means a non-blank install directory.
            if (string.IsNullOrWhiteSpace(GetProductInstallDir()))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to determine that the user is upgrading to a supported Setup type.
        /// </summary>
        /// <param name="setupTypesAllowed"></param>
        /// <returns></returns>
        public bool IsSetupTypeAllowed(string setupTypesAllowed)
        {
            //Get all setupTypesAllowed
            string[] types = setupTypesAllowed.Split('|');
            bool ret = false;
            ProductInfo piClass = new ProductInfo();

            foreach (string type in types)
            {
                // The match against the ProductInfo SetupType ignores case. No match gives false.
                ret = type.Equals(piClass.SetupType, StringComparison.OrdinalIgnoreCase);
                if(ret)
                {
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Method to add/change/update elements in a config file
        /// </summary>    
        /// <param name="directory">The root directory of the file that contains the XML config file</param>
        /// <param name="configName">The name of the XML configuration file</param>
        /// <param name="idAttributeName">Attribute that identifies the element that we need to update say Key</param>
        /// <param name="idAttributeValue">Attribute value that identifies the element that we need to update: value</param>
        /// <param name="targetAttributeName">Attribute to replace</param>
        /// <param name="targetNewValue">New value for the attribute</param>
        /// <returns>True if the operation was completed successfully, otherwise returns False</returns>
        public bool SetConfigAddElementValue(string directory, string configName, string idAttributeName, string idAttributeValue, string targetAttributeName, string targetNewValue)
        {
            bool bRetVal = false;

            if (string.IsNullOrEmpty(directory) ||
                string.IsNullOrEmpty(configName) ||
                string.IsNullOrEmpty(idAttributeName) ||
                string.IsNullOrEmpty(idAttributeValue) ||
                string.IsNullOrEmpty(targetAttributeName) ||
                string.IsNullOrEmpty(targetNewValue)
                )
                return false;

            // Rejected because the match and the update would hit the same attribute.
            if (idAttributeName == targetAttributeName)
                return false;

            try
            {
                XName xnTarget = XName.Get("add");
                string configFilePath = Path.Combine(directory, configName);
                XDocument xDoc = XDocument.Load(configFilePath);
                // Only add elements in no namespace are matched. Attributes are changed, never
                // created. The file is saved and true is returned even when nothing matched.
                IEnumerable<XElement> elementCollections = xDoc.Root.Descendants(xnTarget);

                foreach (XElement xElem in elementCollections)
                {
                    XAttribute xAttribId = xElem.Attribute(idAttributeName);

                    if (xAttribId != null && xAttribId.Value == idAttributeValue)
                    {
                        XAttribute xAttribTarget = xElem.Attribute(targetAttributeName);
                        if (xAttribTarget != null)
                            xAttribTarget.SetValue(targetNewValue); //Update the Target attribute with the new value
                    } //End if
                } //End foreach

                // XDocument.Load without PreserveWhitespace drops insignificant whitespace, so
                // Save rewrites the file's indentation.
                xDoc.Save(configFilePath); //Save the updated value back to the same file.

                bRetVal = true;
            }
            catch
            {
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Method to add/change/update elements in a config file
        /// </summary>    
        /// <param name="directory">The root directory of the file that contains the XML config file</param>
        /// <param name="configName">The name of the XML configuration file</param>
        /// <param name="idElementName">Element that identifies the element that we need to update say Key</param>
        /// <param name="idSearchValue">Element value that identifies the element that we need to update</param>
        /// <param name="targetNewValue">New value for the attribute</param>
        /// <returns>True if the operation was completed successfully, otherwise returns False</returns>
        public bool SetConfigValue(string directory, string configName, string idElementName, string idSearchValue, string targetNewValue)
        {
            bool bRetVal = false;
            try
            {
                string configFilePath = Path.Combine(directory, configName);
                XDocument xDoc = XDocument.Load(configFilePath);
                XName xnElement = XName.Get(idElementName);
                IEnumerable<XElement> elementColl = xDoc.Root.Descendants(xnElement);

                foreach (XElement xElem in elementColl)
                {
                    // Contains tests the combined text of the element and all its descendants. A
                    // search for "SSOEncryptionKey" also matches an entry holding
                    // "SSOEncryptionKeyOld".
                    if (xElem.Value.Contains(idSearchValue))
                    {
                        // SetElementValue creates the child value element when absent and replaces
                        // the first one when present. A null value would remove it.
                        xElem.SetElementValue("value", targetNewValue);
                    }
                }

                xDoc.Save(configFilePath); //Save the updated value back to the same file.

                bRetVal = true;
            }
            catch
            {
                bRetVal = false;
            }

            return bRetVal;
        }


        /// <summary>
        /// Sets the address element of an issuer in web.config.
        /// </summary>
        /// <param name="directory">Path to the root folder of the file containing the XML config file.</param>
        /// <param name="configName">Name of the XML config file.</param>
        /// <param name="targetAttributeValue">New value for the attribute.</param>
        /// <returns>True if the operation was completed successfully; otherwise returns False</returns>
        public bool SetIssuerBindingAddress(string directory, string configName, string targetAttributeValue)
        {
            return SetBindingAddress(directory, configName, targetAttributeValue, false);
        }

        /// <summary>
        /// Sets the address element of an issuerMetadata in web.config.
        /// </summary>
        /// <param name="directory">Path to the root folder of the file containing the XML config file.</param>
        /// <param name="configName">Name of the XML config file.</param>
        /// <param name="targetAttributeValue">New value for the attribute.</param>
        /// <returns>True if the operation was completed successfully; otherwise returns False</returns>
        public bool SetIssuerMetadataBindingAddress(string directory, string configName, string targetAttributeValue)
        {
            return SetBindingAddress(directory, configName, targetAttributeValue, true);
        }

        private static bool SetBindingAddress(string directory, string configName, string targetAttributeValue, bool metadata)
        {
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(configName) || string.IsNullOrWhiteSpace(targetAttributeValue))
            {
                return false;
            }

            var configFilePath = Path.Combine(directory, configName);
            if (!File.Exists(configFilePath))
            {
                return false;
            }

            const string Address = "address";
            var elementName = metadata ? XName.Get("issuerMetadata") : XName.Get("issuer");
            try
            {
                var xDoc = XDocument.Load(configFilePath);

                if (xDoc.Root == null)
                {
                    return false;
                }
                
                // Elements are matched by name in no namespace. Every issuer or issuerMetadata
                // element carrying an address attribute gets the same value.
                var issuersWithAddress = xDoc.Root.Descendants(elementName).Where(issuer => issuer.Attributes().Any(a => a.Name == Address));
                var addressAttributes = issuersWithAddress.Select(issuer => issuer.Attribute(XName.Get(Address))).Where(xAttribute => null != xAttribute);
                
                foreach (var addressAttribute in addressAttributes)
                {
                    addressAttribute.SetValue(targetAttributeValue);
                }

                xDoc.Save(configFilePath); //Save the updated value back to the same file.
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the new audience URI in web.config
        /// </summary>
        /// <param name="directory">Path to the root folder of the file that contains the XML config file.</param>
        /// <param name="configName">Name of the XML configuration file.</param>
        /// <param name="targetUri">New URI</param>
        /// <param name="clearFirst">True the URI elements are removed first; False otherwise</param>
        /// <returns>True if the operation was completed successfully, otherwise returns False</returns>
        public bool SetAudienceUri(string directory, string configName, string targetUri, bool clearFirst)
        {
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(configName) || string.IsNullOrWhiteSpace(targetUri))
            {
                return false;
            }

            var configFilePath = Path.Combine(directory, configName);
            if (!File.Exists(configFilePath))
            {
                return false;
            }

            const string elementName = "audienceUris";
            try
            {
                var xDoc = XDocument.Load(configFilePath);

                if (xDoc.Root == null)
                {
                    return false;
                }

                // Searches the whole document, so every audienceUris section receives the entry.
                var audienceUrisElements = xDoc.Descendants(XName.Get(elementName));
                
                foreach (var audienceUrisElement in audienceUrisElements)
                {
                    if (clearFirst)
                    {
                        // RemoveAll clears attributes as well as child nodes. Without clearFirst,
                        // each run appends one more add element, so repeated runs leave
                        // duplicates.
                        audienceUrisElement.RemoveAll();
                    }

                    var audienceUri = new XElement(XName.Get("add"));
                    audienceUri.SetAttributeValue(XName.Get("value"), targetUri);
                    audienceUrisElement.Add(audienceUri);
                }

                xDoc.Save(configFilePath); //Save the updated value back to the same file.
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the new Url for interacting with the DeviceCache service.
        /// </summary>
        /// <param name="directory">Path to the root folder of the file containing the XML config file.</param>
        /// <param name="configName">Name of the XML config file.</param>
        /// <param name="serviceUri">New device cache url</param>
        /// <param name="methodUri">New path of isAuthorized endpoint</param>
        /// <returns>True if the operation was completed successfully, otherwise returns False</returns>
        public bool SetPolicyService(string directory, string configName, string serviceUri, string methodUri)
        {
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(configName) || string.IsNullOrWhiteSpace(serviceUri) || string.IsNullOrWhiteSpace(methodUri))
            {
                return false;
            }

            var configFilePath = Path.Combine(directory, configName);
            if (!File.Exists(configFilePath))
            {
                return false;
            }

            try
            {
                var xDoc = XDocument.Load(configFilePath);

                if (xDoc.Root == null)
                {
                    return false;
                }

                // Get the <policy> elements with resource and action attributes.
                var policyElements = xDoc.Root.Descendants(XName.Get("policy")).Where(policy => policy.Attributes().Any(a => a.Name == "resource") && policy.Attributes().Any(a => a.Name == "action"));

                // Only policy elements carrying both resource and action are updated, and all of
                // them get the same pair.
                foreach (var xPolicyElement in policyElements)
                {
                    // Reset the new service URI
                    var resAttribute = xPolicyElement.Attribute(XName.Get("resource"));
                    if (resAttribute != null)
                    {
                        resAttribute.SetValue(serviceUri);
                    }

                    // Reset the new service path of the isAuthorized.
                    var actAttrib = xPolicyElement.Attribute(XName.Get("action"));
                    if (actAttrib != null)
                    {
                        actAttrib.SetValue(methodUri);
                    }
                }

                xDoc.Save(configFilePath); //Save the updated value back to the same file.
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Automatically populates data into web.config file
        /// </summary>
        /// <param name="filePath">Path of the directory that contains web.config</param>
        /// <param name="fileName">File name web.config</param>
        /// <param name="custName">Customer name for reference</param>
        /// <param name="companyName">Company name for reference</param>
        /// <param name="virtualDir">New virtual directory name</param>
        /// <returns>True if the operation was completed successfully, otherwise returns False</returns>
        public bool UpdateWebConfig(string filePath, string fileName, string custName, string companyName, string virtualDir)
        {
            try
            {
                string filePathTarget = Path.Combine(filePath, fileName);
                if (File.Exists(filePathTarget))
                {
                    // URL encoding keeps quotes and angle brackets out of the attribute value; for
                    // example "A & B" is written as "A+%26+B". Each Replace needs the exact
                    // placeholder text, including the two leading tabs where shown, or the line
                    // stays as it was. The Customer ID placeholder line is turned into a Company
                    // Name key.
                    custName = HttpUtility.UrlEncode(custName);
                    companyName = HttpUtility.UrlEncode(companyName);

                    // Read file
                    string webConfigString = CommonClass.TryReadFile(filePathTarget);

                    // Customer name
                    webConfigString = webConfigString.Replace("<add key=\"Customer Name\" value=\"Not set.\"/>", "<add key=\"Customer Name\" value=\"" + custName + "\"/>");

                    // Company name
                    webConfigString = webConfigString.Replace("\t\t<add key=\"Customer ID\" value=\"Not set.\"/>", "\t\t<add key=\"Company Name\" value=\"" + companyName + "\"/>");

                    webConfigString = webConfigString.Replace("\t\t<add key=\"CommonFiles\" value=\"/IONEEM/webcontrols\"/>", "\t\t<add key=\"CommonFiles\" value=\"/" + virtualDir + "/webcontrols\"/>");
                    webConfigString = webConfigString.Replace("\t\t<add key=\"CommonFiles\" value=\"/IONEEM/webcontrols\"/>", "\t\t<add key=\"CommonFiles\" value=\"/" + virtualDir + "/webcontrols\"/>");

                    File.WriteAllText(filePathTarget, webConfigString);
                }
                else { return false; }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Automatically populates data into ADODB config files
        /// </summary>
        /// <param name="filePath">Path of the directory that contains the target file</param>
        /// <param name="fileName">Name of the file to be updated</param>
        /// <param name="serverName">Server name of the IONBusiness DB </param>
        /// <param name="serverNameEEM">Server name of the EEM DB </param>
        /// <param name="logins">UI value for login name</param>
        /// <param name="passwords">UI Value for login password</param>
        /// <param name="IONDBName">UI value for Database name</param>
        /// <returns>True if the operation was completed successfully, otherwise returns False</returns>
        public bool UpdateDBConfig(string filePath, string fileName, string serverName, string serverNameEEM, string IONDBName, string logins, string passwords)
        {
            // The four pipe-separated lists are read in parallel by position, so entry N of each
            // list belongs to server N. The login, password and database lists need at least as
            // many entries as the server list. A shorter list throws inside the loop, the
            // exception path returns false, and the file is left unwritten.
            string[] serverNames = serverName.Split('|');
            string[] loginNames = logins.Split('|');
            string[] passwd = passwords.Split('|');
            string[] IONDBNames = IONDBName.Split('|');

            try
            {
                string filePathTarget = Path.Combine(filePath, fileName);
                if (File.Exists(filePathTarget))
                {
                    string webConfigString = CommonClass.TryReadFile(filePathTarget);

                    // count is advanced before the empty-server check, so key numbers follow list
                    // position even when an entry is skipped. For example, servers "A||C" produce
                    // the default entry for A and ION_Database3 for C.
                    int count = 0;
                    foreach (string servName in serverNames)
                    {
                        string loginName = loginNames[count];
                        string pass = passwd[count];
                        string ionDB = IONDBNames[count];
                        count++;

                        if (!string.IsNullOrEmpty(servName) && servName.Trim() != string.Empty && serverName != string.Empty)
                        {
                            // A missing login or password switches that server to Windows
                            // integrated security instead of SQL credentials.
                            if (string.IsNullOrEmpty(loginName) || string.IsNullOrEmpty(pass))
                            {
                                // The first server rewrites the shipped default connection entry
                                // in place. This only takes effect while the file still holds that
                                // exact text.
                                if (count == 1)
                                {
                                    webConfigString = webConfigString.Replace("<value xsi:type=\"xsd:string\">server=(local);database=ION_Data;uid=IONEEM;pwd=IONisgreat!;</value>", "<value xsi:type=\"xsd:string\">Persist Security Info=False;Integrated Security=SSPI;database=" + ionDB + ";server=" + servName + ";</value>");
                                }
                                else
                                {
                                    // Each later server is inserted directly after the opening
                                    // Entries tag, so they land in reverse list order, with
                                    // ION_Database3 above ION_Database2.
                                    webConfigString = webConfigString.Replace("<Entries>", "<Entries>"
                                                                                            + "\r\n\t<Entry>"
                                                                                            + "\r\n\t<key xsi:type=\"xsd:string\">ION_Database" + count + "</key>"
                                                                                            + "\r\n\t<value xsi:type=\"xsd:string\">Persist Security Info=False;Integrated Security=SSPI;database=" + ionDB + ";server=" + servName + ";</value>"
                                                                                            + "\r\n\t</Entry>");
                                }
                            }
                            else
                            {
                                if (count == 1)
                                {
                                    webConfigString = webConfigString.Replace("<value xsi:type=\"xsd:string\">server=(local);database=ION_Data;uid=IONEEM;pwd=IONisgreat!;</value>", "<value xsi:type=\"xsd:string\">server=" + servName + ";database=" + ionDB + ";uid=" + loginName + ";pwd=" + pass + ";</value>");
                                }
                                else
                                {
                                    webConfigString = webConfigString.Replace("<Entries>", "<Entries>"
                                                                                            + "\r\n\t<Entry>"
                                                                                            + "\r\n\t<key xsi:type=\"xsd:string\">ION_Database" + count + "</key>"
                                                                                            + "\r\n\t<value xsi:type=\"xsd:string\">server=" + servName + ";database=" + ionDB + ";uid=" + loginName + ";pwd=" + pass + ";</value>"
                                                                                            + "\r\n\t</Entry>");
                                }
                            }
                        } //End if serverName
                    } //End foreach

                    // The EEM data and system-log databases always follow serverNameEEM,
                    // independent of the server list.
                    webConfigString = webConfigString.Replace("server=(local);database=ION_EEMData", "server=" + serverNameEEM + ";database=ION_EEMData");
                    webConfigString = webConfigString.Replace("server=(local);database=ION_EEMSystemLog", "server=" + serverNameEEM + ";database=ION_EEMSystemLog");

                    File.WriteAllText(filePathTarget, webConfigString);
                }
                else { return false; }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Automatically populates data into Reportserver.dll.config files
        /// </summary>
        /// <param name="filePath">Path of the directory that contains web.config</param>
        /// <param name="fileName">File name web.config</param>
        /// <param name="serverName">Target server name</param>
        /// <param name="reportServerName">Report server name</param>
        /// <returns>True if the operation was completed successfully, otherwise returns False</returns>
        public bool UpdateRSConfig(string filePath, string fileName, string serverName, string reportServerName)
        {
            try
            {
                string filePathTarget = Path.Combine(filePath, fileName);
                if (File.Exists(filePathTarget))
                {
                    string webConfigString = CommonClass.TryReadFile(filePathTarget);

                    // With an empty serverName, the file is rewritten with its content unchanged.
                    // Both tokens are replaced only together.
                    if (serverName != string.Empty)
                    {
                        webConfigString = webConfigString.Replace("[ServerName]", serverName);
                        webConfigString = webConfigString.Replace("[ReportServer]", reportServerName);
                    }

                    File.WriteAllText(filePathTarget, webConfigString);
                }
                else { return false; }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// AES installer method to populate data into EEMLatencyService.dll.config files
        /// </summary>
        /// <param name="filePath">Path of the directory that contains EEMLatencyService.dll.config</param>
        /// <param name="fileName">Name of the file to be updated</param>
        /// <param name="oldString">string value to be replaced</param>
        /// <returns>True if the operation was completed successfully, otherwise returns False</returns>
        public bool replaceDTSPasswordinFile(string filePath, string fileName, string oldString)
        {
            // oldString is replaced by the literal token <DTS_PASSWORD_HASH>.
            return replaceStringInFile(filePath, fileName, oldString, "<DTS_PASSWORD_HASH>");
        }

        /// <summary>
        /// This function replaces a passed string for another string given a filepath, filename, and two strings.
        /// </summary>
        /// <param name="filePath">File path of the target file</param>
        /// <param name="fileName">File to be modified</param>
        /// <param name="filePath1">File path of the second target file</param>
        /// <param name="fileName1">Second file to be modified</param>
        /// <param name="oldString">Old string value to be replaced</param>
        /// <returns></returns>
        public bool replaceStringInFilesWithRandom(string filePath, string fileName, string filePath1, string fileName1, string oldString)
        {
            bool success = true;
            try
            {
                byte[] randomBytes = new byte[4];
                using (RNGCryptoServiceProvider newRandomKey = new RNGCryptoServiceProvider())
                {
                    newRandomKey.GetBytes(randomBytes);
                }
                // This yields a seven-digit value from 1000000 to 9999998, since the remainder is
                // at most 8999998. For example, a random word of 10 gives "1000010". The same
                // value goes into both files so the two configs hold matching keys.
                string newString = (1000000 + (BitConverter.ToUInt32(randomBytes, 0) % 8999999)).ToString();
                
                success = SetConfigValue(filePath, fileName, "Entry", "SSOEncryptionKey", newString);
                success &= SetConfigAddElementValue(filePath1, fileName1, "key", "SSOEncryptionKey", "value", newString);
            }
            catch (Exception ex)
            {
                SetupLog.Write(ex.ToString());
            }
            return success;
        }

        /// <summary>
        /// Encrypts a given string with a known alogrithm
        /// </summary>
        /// <param name="unencryptedPassword">The string that is to be encrypted</param>
        /// <returns>The encrypted string</returns>
        public string GetEncryptedPassword(string unencryptedPassword)
        {
            string encryptedPassword = string.Empty;
            try
            {
                IPMLCrypt objEncryptString = new PMLCryptClass();
                // Encrypt the password using the CA and application identifiers directly
                byte[] encryptedBytes = (byte[])objEncryptString.EncryptData("{88A2F911-F3E4-11d4-A134-00B0D02A9C38}", "{35F6812A-FC7C-4881-A070-10D633AD6814}", unencryptedPassword);

                // ISO-8859-1 maps each of the 256 byte values to exactly one character. The
                // encrypted bytes therefore survive the trip into a string and come back unchanged
                // with the same encoding, whereas UTF-8 would replace invalid byte sequences.
                Encoding specialEncoder = Encoding.GetEncoding("iso-8859-1");
                encryptedPassword = specialEncoder.GetString(encryptedBytes);
            }
            catch (Exception ex)
            {
                SetupLog.Write(string.Format("Exception in GetEncryptedPassword() --> {0}", ex.Message));
                return string.Empty;
            }
            return encryptedPassword;
        }

        /// <summary>
        /// This function replaces a passed string for another string given a filepath, filename, and two strings.
        /// </summary>
        /// <param name="filePath">File path of the target file</param>
        /// <param name="fileName">File to be modified</param>
        /// <param name="oldString">Old string value to be replaced</param>
        /// <param name="newString">New string to be replaced</param>
        /// <returns></returns>
        public bool replaceStringInFile(string filePath, string fileName, string oldString, string newString)
        {
            try
            {
                string filePathTarget = Path.Combine(filePath, fileName);
                if (File.Exists(filePathTarget))
                {
                    string webConfigString = CommonClass.TryReadFile(filePathTarget);
                    // An empty newString leaves the content as is, but the file is still
                    // rewritten. An empty oldString makes Replace throw, which returns false.
                    if (newString != string.Empty)
                    {
                        webConfigString = webConfigString.Replace(oldString, newString);
                    }

                    File.WriteAllText(filePathTarget, webConfigString);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Method to programmatically replace a string in all files of interest
        /// This function is case-insensitive
        /// </summary>
        /// <param name="filePath">File path of the target/root directory</param>
        /// <param name="fileName">File name to replace</param>
        /// <param name="oldString">Old string value to be replaced</param>
        /// <param name="newString">New string to be replaced</param>
        /// <returns>True if the string was replaced successfully</returns>
        public bool ReplaceStringInAllFiles(string filePath, string fileName, string oldString, string newString)
        {
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(oldString) || string.IsNullOrWhiteSpace(newString) || string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            try
            {
                DirectoryInfo topDirectory = new DirectoryInfo(filePath);
                // A missing root folder counts as success, since there is nothing to replace.
                if (!topDirectory.Exists)
                {
                    SetupLog.Write("Path [" + filePath + "] does not exists");
                    return true;
                }

                // fileName is a search pattern, so wildcards such as *.config are allowed, and
                // every subfolder is searched. An exception on one file ends the walk, and files
                // already processed stay rewritten.
                FileInfo[] fileColl = topDirectory.GetFiles(fileName, SearchOption.AllDirectories);

                foreach (FileInfo fileInfo in fileColl)
                {
                    string filePathTarget = Path.Combine(fileInfo.DirectoryName, fileInfo.Name);
                    string fileContent = CommonClass.TryReadFile(filePathTarget);
                    // oldString is matched as plain text, ignoring case, so a Windows path such as
                    // C:\Program Files (x86) matches literally, and newString is written as it is.
                    string patternToFind = Regex.Escape(oldString);
                    bool wasReadOnly = false;
                    string replacedFileContent = Regex.Replace(fileContent, patternToFind, newString.Replace("$", "$$"), RegexOptions.IgnoreCase);
                    // The read-only flag is lifted only for the write; the other attributes are kept.
                    if (fileInfo.IsReadOnly)
                    {
                        wasReadOnly = true;
                        fileInfo.Attributes &= ~FileAttributes.ReadOnly;
                    }

                    File.WriteAllText(filePathTarget, replacedFileContent);
                    if (wasReadOnly)
                    {
                        fileInfo.Attributes |= FileAttributes.ReadOnly;
                    }
                }
            }
            catch (Exception exe)
            {
                SetupLog.Write("Exception in ReplaceStringInAllFiles: --> " + exe.Message + " " + exe.InnerException);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This function replaces a passed pre-configuration string in a configuration file for a random N-character GUID given a filepath, filename, and old string.
        /// </summary>
        /// <param name="filePath">File path of the target file</param>
        /// <param name="fileName">File to be modified</param>
        /// <param name="oldString">Old string value to be replaced</param>
        /// <returns>True if the string was replaced successully</returns>
        public bool replaceStringInFileWithGuid(string filePath, string fileName, string oldString)
        {
            try
            {
                string filePathTarget = Path.Combine(filePath, fileName);
                if (File.Exists(filePathTarget))
                {
                    string webConfigString = CommonClass.TryReadFile(filePathTarget);
                    if (oldString != string.Empty)
                    {
                        // Each occurrence gets its own new GUID in the 36-character hyphenated
                        // form, so no two placeholders share a value.
                        while (webConfigString.Contains(oldString))
                        {
                            int start = webConfigString.IndexOf(oldString);
                            int end = start + oldString.Length;
                            webConfigString = webConfigString.Substring(0,start)
                                              + Guid.NewGuid().ToString()
                                              + webConfigString.Substring(end, webConfigString.Length - end);
                        }
                    }

                    File.WriteAllText(filePathTarget, webConfigString);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Method to generate a new GUID using the Globally Uinique Identifier class
        /// </summary>
        /// <returns></returns>
        public string getNewGuid()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Sets folder permissions in Config/cfg/DBBackups
        /// </summary>
        /// <param name="returnString"></param>
        /// <returns>True if the permissions were set</returns>
        public bool SetDBFolderPerms(out string returnString)
        {
            CommonClass clsCommonClass = new CommonClass();

            string folderPath  = string.Empty;
            string installDir = string.Empty;
            returnString = string.Empty;
            if (!GetInstallDir(out installDir))
            {
                returnString = clsCommonClass.GetLogString("LOG_UNABLE_DETERMIN_INSTALL_LOCATION") + "\n\n" + installDir;
                return false;
            }
            try
            {
                // A folder is granted access only if it exists, and missing folders are skipped
                // without a note. Results are joined with blank lines, so the string starts with
                // "\n\n" when the first folder is absent.
                folderPath = Path.Combine(installDir, @"config\cfg\DBBackups");
                if (Directory.Exists(folderPath))
                {
                    returnString = winUtils.GiveUsersReadWrite(folderPath);
                }  

                folderPath = Path.Combine(installDir, @"config\cfg\DBBackups\Data");
                if (Directory.Exists(folderPath))
                {
                    returnString = returnString + "\n\n" + winUtils.GiveUsersReadWrite(folderPath);
                }

                folderPath = Path.Combine(installDir, @"config\cfg\DBBackups\Network");
                if (Directory.Exists(folderPath))
                {
                    returnString = returnString + "\n\n" + winUtils.GiveUsersReadWrite(folderPath);
                }

                folderPath = Path.Combine(installDir, @"config\cfg\DBBackups\master");
                if (Directory.Exists(folderPath))
                {
                    returnString = returnString + "\n\n" + winUtils.GiveUsersReadWrite(folderPath);
                }

                folderPath = Path.Combine(installDir, @"config\cfg\DBBackups\model");
                if (Directory.Exists(folderPath))
                {
                    returnString = returnString + "\n\n" + winUtils.GiveUsersReadWrite(folderPath);
                }

                folderPath = Path.Combine(installDir, @"config\cfg\DBBackups\msdb");
                if (Directory.Exists(folderPath))
                {
                    returnString = returnString + "\n\n" + winUtils.GiveUsersReadWrite(folderPath);
                }

                folderPath = Path.Combine(installDir, @"config\cfg\Archives");
                if (Directory.Exists(folderPath))
                {
                    returnString = returnString + "\n\n" + winUtils.GiveUsersReadWrite(folderPath);
                }

                folderPath = Path.Combine(installDir, @"config\cfg\Archives\Data");
                if (Directory.Exists(folderPath))
                {
                    returnString = returnString + "\n\n" + winUtils.GiveUsersReadWrite(folderPath);
                }
            }
            catch (Exception ex)
            {
                returnString = returnString + "\n\n" + ex.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to compare the version number against a value in the product info file
        /// </summary>
        /// <returns>True if the ProductInfo version and version number passed in match</returns>
        public bool CompareProductInfoVersion(string prodInfoFile, string version)
        {
            // A null path passes this test, but File.Exists returns false for it, so the result is
            // still false.
            if (prodInfoFile == string.Empty)
            {
                return false;
            }

            try
            {
                if (File.Exists(prodInfoFile))
                {
                    using (XmlTextReader reader = new XmlTextReader(prodInfoFile))
                    {
                        // A null resolver keeps the reader from fetching external DTDs or entities
                        // named in the file.
                        reader.XmlResolver = null;

                        // Read does not visit attributes, and element nodes have an empty Value.
                        // version therefore has to equal the complete text of a single text, CDATA,
                        // comment or whitespace node, so "6.0" does not match " 6.0 ".
                        while (reader.Read())
                        {
                            if (reader.Value == version)
                            {
                                SetupLog.Write(reader.Value);
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SetupLog.Write(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Method to retrieve the ProductInfo connection string for creating connections
        /// to the DB
        /// </summary>
        /// <returns>string of: server={0};database=master;uid={1};pwd={2}; or empty string 
        /// in case of failure.</returns>
        public string GetProductInfoConnectionString()
        {
            try
            {
                ProductInfo piClass = new ProductInfo();
                string server = piClass.IONMachineName;
                string sUser = piClass.UserId;
                string sPwd = piClass.GetPassword("{35F6812A-FC7C-4881-A070-10D633AD6814}");
                // The returned string carries the password in plain text and targets the master
                // database. Any failure returns an empty string.
                return string.Format("server={0};database=master;uid={1};pwd={2};", server, sUser, sPwd);
            }
            catch (Exception ex)
            {
                SetupLog.Write(ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Method to retrieve ProductInfo DB user
        /// to the DB
        /// </summary>
        /// <returns>string of UserName or Empty string in case of failure.</returns>
        public string GetProductInfoUser()
        {
            try
            {
                ProductInfo piClass = new ProductInfo();
                return piClass.UserId;
            }
            catch (Exception ex)
            {
                SetupLog.Write(ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Method to retrieve ProductInfo DB psswword
        /// to the DB
        /// </summary>
        /// <returns>Password or Empty string in case of failure.</returns>
        public string GetProductInfoPassword()
        {
            try
            {
                ProductInfo piClass = new ProductInfo();
                return piClass.GetPassword("{35F6812A-FC7C-4881-A070-10D633AD6814}");
            }
            catch (Exception ex)
            {
                SetupLog.Write(ex.Message);
            }

            return string.Empty;
        }

        ///<summary>
        /// Method to Validate Product Key
        ///</summary>
        ///<param name="productKey">Product Key</param>
        ///<returns>Returns True if the format of the key is valid else False.
        ///Syntax: [2-Digit Allocation Code for Isolated]-[2-Digit Allocation Code for Gateway]-370|371-[3-Character Hex]-[4-Character Hex]</returns> 
        public bool ValidateProductKey(string productKey)
        {
            try
            {
                // Each numeric group takes one to four digits, and the hex groups accept uppercase
                // only, so "12-34-370-abc-1234" fails. A null key throws and is reported as false.
                Regex rg = new Regex(@"^\d{1,4}-\d{1,4}-(370|371)-[A-F0-9]{3}-[A-F0-9]{4}$");

                if (!rg.IsMatch(productKey))
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetupLog.Write(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Method to set the property value for any value that has environment variables
        /// </summary>
        /// <param name="inValue">String to check for environment variables.</param>
        /// <returns>String with any environment variables expanded</returns>
        public string SetStringPropertyValue(string inValue)
        {
            return Environment.ExpandEnvironmentVariables(inValue);
        }

        /// <summary>
        /// Method to check if a service name is exist and if its startup type is "Auto" then turn on a Service with 
        /// the given timeout.
        /// </summary>
        /// <param name="regPath">Value for LookFor</param>
        /// <param name="timeout">Timeout for each service check</param>
        /// <returns>True if all the services in the list can be turned on, else False.</returns>
        public bool StartEnterpriseServices(int timeout, string regPath)
        {
            try
            {
                // Open the LookFor registry path
                RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath);
                // Each subkey name under regPath is taken as a Windows service name. A missing key
                // returns false.
                if (key == null)
                {
                    return false;
                }

                NTServiceController objService = new NTServiceController();

                foreach (string s in key.GetSubKeyNames())
                {
                    // ServiceExists returns a string, compared here with "True". Only services
                    // with startup type "Auto" are started. The outcome of each start is not
                    // checked, so true means the loop ran without an exception.
                    if (objService.ServiceExists(s) == true.ToString() && objService.GetServiceStartUp(s) == "Auto")
                    {
                       objService.StartServiceWithTimeout(s, timeout);
                    }
                }
            }
            catch (Exception ex)
            {
                SetupLog.Write(ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to check if a service name is exist and turn off the service with the given timeout
        /// </summary>
        /// <param name="regPath">Value for LookFor</param>
        /// <param name="timeout">Timeout for the service check</param>
        /// <returns>True if the service can be turned off, else False.</returns>
        public bool StopEnterpriseServices(int timeout, string regPath)
        {
            try
            {
                //Open the LookFor registry path
                RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath);
                if (key == null)
                {
                    return false;
                }

                NTServiceController objService = new NTServiceController();

                foreach (string s in key.GetSubKeyNames())
                {
                    // Every existing service is stopped, whatever its startup type.
                    if (objService.ServiceExists(s) == true.ToString())
                    {
                        objService.StopServiceWithTimeout(s, timeout);
                    }
                }

            }
            catch (Exception ex)
            {
                SetupLog.Write(ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to ensure Enterprise Services are stopped.
        /// </summary>
        /// <param name="regPath">Registry path for the services to be checked.</param>
        /// <returns>True if services are stopped, False otherwise.</returns>
        public bool AreEnterpriseServicesStopped(string regPath)
        {
            try
            {
                //Open the LookFor registry path
                RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath);
                // A missing registry path counts as not stopped. Listed names with no installed
                // service are ignored.
                if (key == null)
                {
                    return false;
                }

                NTServiceController objService = new NTServiceController();

                foreach (string s in key.GetSubKeyNames())
                {
                    if (objService.ServiceExists (s) == true.ToString() && winUtils.IsServiceRunning(s))
                    {
                        // any service running, fail
                        return false;
                    }
                } 
            }
            catch (Exception ex)
            {
                SetupLog.Write(ex.ToString());
                return false;
            }

            return true;

        }

        /// <summary>
        /// Method to determine whether to fail the installation because the MSI Property value is "False"
        /// </summary>
        /// <param name="value">The string value of the msiproperty</param>
        /// <returns>"True" if the property value is "True", otherwise returns "False"</returns>
        public bool FailIfValueIsFalse(string value)
        {
            bool bRetVal;
            // bool.TryParse accepts "true" or "false" in any case, with surrounding whitespace.
            // null or anything else, such as "yes", leaves false.
            bool.TryParse(value, out bRetVal);
            return bRetVal;
        }

        /// <summary>
        /// Method to determine whether to fail the installation because the MSI Property value is "True"
        /// </summary>
        /// <param name="value">The string value of the msiproperty</param>
        /// <returns>"False" if the property value is "True", otherwise returns "True"</returns>
        public bool FailIfValueIsTrue(string value)
        {
            bool bRetVal;
            bool.TryParse(value, out bRetVal);
            // An unparseable value gives true here, so "yes" passes this check but fails
            // FailIfValueIsFalse.
            return !bRetVal;
        }

        /// <summary>
        /// Method to create the XML elements specified within the xPath string
        /// </summary>
        /// <param name="xDoc">The XDocument loaded from Web.config</param>
        /// <param name="xpath">XML path to be generated</param>
        /// <returns>Success/Failure result generatting the xPath</returns>
        private bool GenerateXPathXmlElements(XDocument xDoc, string xpath)
        {
            try
            {
                XElement elements = xDoc.Root;
                if (!string.IsNullOrEmpty(xpath))
                {
                    // Segments must be plain element names. A predicate or prefix such as
                    // add[@key] is not a valid XName and throws, which returns false. Empty
                    // segments from leading or doubled slashes are skipped.
                    string[] xPathElements = xpath.Split('/');
                    string xPathCurrent = string.Empty;

                    foreach (string xPathElement in xPathElements.Where(xPathElement => !string.IsNullOrEmpty(xPathElement)))
                    {
                        xPathCurrent += "/" + xPathElement.Trim();
                        // Each pass builds an absolute path one segment longer, for example
                        // /configuration, then /configuration/appSettings.
                        XElement xElemExists = xDoc.XPathSelectElement(xPathCurrent);

                        // A missing segment is added under the last element found. If the first
                        // segment is not the root's name, the child added under the root still
                        // does not match the absolute path. The lookup then stays null and the
                        // method returns false.
                        if (xElemExists == null && elements != null)
                        {
                            elements.Add(new XElement(xPathElement));
                        }

                        elements = xDoc.XPathSelectElement(xPathCurrent);
                    }
                }

                // An empty xpath succeeds whenever the document has a root.
                return (elements != null);
            }

            catch (Exception ex)
            {
                SetupLog.Write(string.Format("Exception occurred in GenerateXPathXmlElements -- > {0}", ex));
                return false;
            }
        }

        /// <summary>
        /// Method to add new element to Web.Config file 
        /// </summary>
        /// <param name="xmlFile">Fully qualified path of the Web.config file</param>
        /// <param name="newElement">The new element to be added to the Web.config file</param>
        /// <param name="comment">Comment to be added prior to the element in the </param>
        /// <param name="xPath">X-PATH where the new element may be inserted</param>        
        /// <param name="createMissingXPath">System should create missing XML path in  Web.config file</param>
        /// <returns>True if the element exists or was added, otherwise False</returns>
        public bool AddWebConfigElement(string xmlFile, string newElement, string comment, string xPath, string createMissingXPath)
        {
            // createMissingXPath must read "True" or "False" in any case. Anything else throws
            // FormatException, and the method returns false.
            try
            {
                    // Load Web.config file
                    XDocument xDoc = XDocument.Load(xmlFile);

                    bool bPathResult = true;
                    bool bElementExists = false;

                    // Check is the xPath - /configuration/connectionStrings or /configuration/add exists
                    XElement xElemConnect = xDoc.XPathSelectElement(xPath);

                    // connectionString does not exist so we need to create it first
                    bool xCheckMissing = Boolean.Parse(createMissingXPath);
                    // With creation turned off, a missing path is only logged here. The lookup
                    // below then yields null, and the exception handler returns false.
                    if (xElemConnect == null)
                    {
                        if (xCheckMissing)
                        {
                            // Create the entire XML path within the existing Web.config file
                            bPathResult = GenerateXPathXmlElements(xDoc, xPath);
                        }
                        else
                        {
                            SetupLog.Write(string.Format("Xml path '{0}' does not exists and the option to not create it was chosen", xPath));
                        }
                    }

                    if (!bPathResult)
                    {
                        SetupLog.Write(string.Format("Unable to create xml path \"{0}\". Please be sure that the path is correct", xPath));
                        return false;
                    }

                    // Create new element from element string
                    XElement xElemNew = XElement.Parse(newElement);

                    // check if xPath path exists
                    XElement xElemConnectExist = xDoc.XPathSelectElement(xPath);
                    // Only direct children of the path element with the new element's name are
                    // checked for duplicates.
                    IEnumerable<XElement> elemCollect = xElemConnectExist.Elements(xElemNew.Name);

                    // If element already exits, do not add new element
                    foreach (XElement elem in elemCollect)
                    {
                       // XNodeEqualityComparer compares the whole subtree, including attribute
                       // order and text. An element that differs only in attribute order therefore
                       // counts as new and is added.
                       XNodeEqualityComparer xComparer = new XNodeEqualityComparer();
                       bool isEqual = xComparer.Equals(elem, xElemNew);
                       if (isEqual)
                       {
                           // A match returns true without saving, so the file is not touched.
                           bElementExists = true;
                           break;
                       }
                    }

                    // The element exist, we do not need to add it
                    if (bElementExists)
                        return true;
        
                    // Adding comment to the web.config setting
                    if (!string.IsNullOrWhiteSpace(comment))
                    {
                        // Creating a comment to be added/inserted before the new-element element.
                        XComment cmt = new XComment(comment);
                        // The comment is appended just before the element, so it sits directly
                        // above it in the saved file.
                        xElemConnectExist.Add(cmt);
                    }

                    // Adding Xml sub-element given the parent path.
                    xElemConnectExist.Add(new XElement(xElemNew));

                    // Saving the new Xml to the file
                    FileInfo fi = new FileInfo(xmlFile);
                    //To save readonly file.
                    bool wasReadOnly = false;
                    // Saving over a read-only file fails, so the flag is cleared for the write and
                    // set again afterwards.
                    if (fi.IsReadOnly)
                    {
                        wasReadOnly = true;
                        fi.IsReadOnly = false;
                    }
                    xDoc.Save(xmlFile);
                    if (wasReadOnly)
                    {
                        fi.IsReadOnly = true;
                    }

                return true;
            }

            catch (Exception ex)
            {
                SetupLog.Write(string.Format("Exception occurred in AddWebConfigElement -- > {0}", ex));
                return false;
            }
        }
    }
}
