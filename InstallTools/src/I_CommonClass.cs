/*
 * Declares a contract for installer helpers: updating a config file with a success flag, encoding
 * strings, looking up named strings by category, and setting a culture by numeric ID.
 */
namespace Installer.InstallTools
{
    public interface I_CommonClass
    {
        bool UpdateWebConfig(string FileName, string custName, string companyName, string virtualRoot);
        string UrlEncodeString(string str);
        string GetGeneralString(string strName);
        string GetLogString(string strName);
        /// <summary>
        /// A call with only a name binds to the single-argument overload above, so this one is
        /// reached only when extra arguments are passed.
        /// </summary>
        string GetLogString(string strName, params object[] Args);
        string GetISDialogString(string strName);
        string GetInstallerSetupLogString(string strName);
        void SetCultureInfoID(int langID);
    }
}
