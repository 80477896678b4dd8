/*
 * Declares a contract only: each member is a signature, and no behavior is defined here. Of the 32
 * members, 26 return bool and 6 return string. Several members take a directory together with a
 * config file name, and the text-replacement members take a file path together with a file name.
 * SetDBFolderPerms is the only member that also returns text through an out parameter.
 */
namespace Installer.InstallTools
{
    /// <summary>
    /// Contract for the installer's custom actions on the product's configuration files, registry values,
    /// services and folders.
    /// </summary>
    public interface I_IONBusinessConfig
    {
        bool CheckSupportedVersion(string regPath, string targetVersion, string targetServicePack);
        bool IsProductInstalled();
        bool IsSetupTypeAllowed(string setupTypesAllowed);
        /// <summary>
        /// The element is found by an id attribute name and value, and then a second, named
        /// attribute gets the new value.
        /// </summary>
        bool SetConfigAddElementValue(string directory, string configName, string idAttributeName, string idAttributeValue, string targetAttributeName, string targetNewValue);
        bool SetConfigValue(string directory, string configName, string idElementName, string idSearchValue, string targetNewValue);
        bool SetIssuerBindingAddress(string directory, string configName, string targetAttributeValue);
        bool SetIssuerMetadataBindingAddress(string directory, string configName, string targetAttributeValue);
        /// <summary>
        /// The clearFirst flag is passed in separately from the URI, so the caller decides whether
        /// earlier values are kept.
        /// </summary>
        bool SetAudienceUri(string directory, string configName, string targetUri, bool clearFirst);
        bool SetPolicyService(string directory, string configName, string serviceUri, string methodUri);
        bool UpdateWebConfig(string filePath, string fileName, string custName, string companyName, string virtualDir);
        bool UpdateDBConfig(string filePath, string fileName, string serverName, string serverNameEEM, string IONDBName, string logins, string passwords);
        bool UpdateRSConfig(string filePath, string fileName, string serverName, string reportServerName);
        bool replaceDTSPasswordinFile(string filePath, string fileName, string oldString);
        /// <summary>
        /// This member takes two path and file-name pairs, where the neighbouring replace members
        /// each take one.
        /// </summary>
        bool replaceStringInFilesWithRandom(string filePath, string fileName, string filePath1, string fileName1, string oldString);
        string GetEncryptedPassword(string unencryptedPassword);
        bool replaceStringInFile(string filePath, string fileName, string oldString, string newString);
        bool ReplaceStringInAllFiles(string filePath, string fileName, string oldString, string newString);
        bool replaceStringInFileWithGuid(string filePath, string fileName, string oldString);
        string getNewGuid();
        /// <summary>
        /// Any implementation must assign returnString before every normal return, whatever bool it
        /// returns, because C# requires out parameters to be set.
        /// </summary>
        bool SetDBFolderPerms(out string returnString);
        bool CompareProductInfoVersion(string prodInfoFile, string version);
        string GetProductInfoConnectionString();
        string GetProductInfoUser();
        string GetProductInfoPassword();
        bool ValidateProductKey(string productKey);
        string SetStringPropertyValue(string inValue);
        /// <summary>
        /// This member, StopEnterpriseServices and AreEnterpriseServicesStopped all take the same
        /// regPath; only start and stop also take a timeout.
        /// </summary>
        bool StartEnterpriseServices(int timeout, string regPath);
        bool StopEnterpriseServices(int timeout, string regPath);
        bool AreEnterpriseServicesStopped(string regPath);
        bool FailIfValueIsFalse(string value);
        bool FailIfValueIsTrue(string value);
        bool AddWebConfigElement(string xmlFile, string newElement, string comment, string xPath, string createMissingXPath);
    }
}
