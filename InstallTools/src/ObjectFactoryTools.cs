/*
 * Generates the object factory configuration by running a wrapper type from the Framework assembly
 * inside a separate AppDomain rooted at a target folder. Inputs (target path, category list,
 * console flag) are written into the domain's data slots before the wrapper is created, and the
 * outcome is read back from the Result slot afterwards. Each failure path writes an error to
 * SetupLog and returns false. The domain is unloaded in every case.
 */
using System;
using System.IO;

namespace Installer.InstallTools {
    public class ObjectFactoryTools {
        /// <summary>
        /// These names are the contract with the wrapper: the assembly and type to instantiate, and
        /// the data-slot keys it shares with the wrapper domain.
        /// </summary>
        private const string FrameworkAssemblyName = "Framework";
        private const string ApplicationName = "ObjectFactoryWrapper";
        private const string ObjectFactoryWrapperClassName = "Framework.Common.Factory.Support.ObjectFactoryWrapper";

        private const string TargetDirectoryPathParameterName = "TargetDirectoryPath";
        private const string OrderedCategoriesParameterName = "OrderedCategories";
        private const string OutputToConsoleParameterName = "OutputToConsole";
        private const string ResultParameterName = "Result";

        /// <summary>
        /// Runs the wrapper in its own AppDomain based at targetDirectoryPath, so the Framework
        /// assembly and its dependencies resolve from that folder. Inputs and outputs pass through
        /// AppDomain data slots. Every failure is logged and returns false, and the domain is
        /// unloaded at the end.
        /// </summary>
        public bool GenerateObjectFactoryConfiguration(string targetDirectoryPath, string categories) {
            AppDomain wrapperDomain = null;
            try {
                var setup = new AppDomainSetup {ApplicationBase = targetDirectoryPath, ApplicationName = ApplicationName};
                // The new domain reuses the current domain's evidence.
                wrapperDomain = AppDomain.CreateDomain(ApplicationName, AppDomain.CurrentDomain.Evidence, setup);

                if (wrapperDomain == null) {
                    SetupLog.Write(string.Format("Unable to create App Domain in folder: {0}", targetDirectoryPath), true);
                    return false;
                }

                wrapperDomain.SetData(TargetDirectoryPathParameterName, targetDirectoryPath);
                // The slots must be filled before CreateInstance below, because the wrapper runs
                // only as part of that call.
                wrapperDomain.SetData(OrderedCategoriesParameterName, ExtractOrderedCategories(categories));
                wrapperDomain.SetData(OutputToConsoleParameterName, false);

                // The returned handle is not used; the only outcome taken from this call is what
                // the wrapper leaves in the Result slot.
                wrapperDomain.CreateInstance(FrameworkAssemblyName, ObjectFactoryWrapperClassName);

                var resultParameterData = wrapperDomain.GetData(ResultParameterName);

                if (resultParameterData == null) {
                    SetupLog.Write("Unable to retrieve a result from the configuration generation process.", true);
                    return false;
                }

                // The stored value is negated, so a Result of false makes this method return true.
                return !(bool) wrapperDomain.GetData(ResultParameterName);
            }
            catch (FileNotFoundException) {
                SetupLog.Write(string.Format("Unable to find the {0} assembly in folder: {1}", FrameworkAssemblyName, targetDirectoryPath), true);
                return false;
            }
            catch (TypeLoadException ex) {
                const string message = "Unable to find the {0} class in the {1} assembly. Error: {2}, StackTrace: {3}";
                SetupLog.Write(string.Format(message, ObjectFactoryWrapperClassName, FrameworkAssemblyName, ex.Message, ex.StackTrace), true);
                return false;
            }
            catch (Exception ex) {
                SetupLog.Write(string.Format("An error ocurred while generating the object factory config. Error: {0}, StackTrace: {1}", ex.Message, ex.StackTrace), true);
                return false;
            }
            finally {
                if (wrapperDomain != null)
                    AppDomain.Unload(wrapperDomain);
            }
        }

        private static string[] ExtractOrderedCategories(string categories)
        {
            // Empty entries are dropped, so "A,,B," yields ["A","B"]. Entries are not trimmed, so
            // "A, B" keeps " B" with its leading space.
            return categories.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
