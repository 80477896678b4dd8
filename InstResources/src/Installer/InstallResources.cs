/*
 * Gives each InstallResources object its own ResourceStrings instance, created with it.
 */
namespace Installer
{
    public class InstallResources
    {
        public InstResources.ResourceStrings ResourceStrings = new InstResources.ResourceStrings();
    }
}
