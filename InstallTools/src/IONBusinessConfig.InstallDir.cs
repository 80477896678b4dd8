namespace Installer.InstallTools
{
    public partial class IONBusinessConfig
    {
        /// <summary>
        /// The product's install directory from the registry, or an empty string when there is none.
        /// </summary>
        private string GetProductInstallDir()
        {
            return GetInstallDir(out var installDir) ? installDir : string.Empty;
        }
    }
}
