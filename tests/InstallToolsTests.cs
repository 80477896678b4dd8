/*
 * Runs the installer's CommonClass, IONBusinessConfig and ObjectFactoryTools against real temp
 * files and HKLM registry keys. Each test instance gets its own temp folder and a random service
 * name. Dispose deletes that folder and the product, test and service keys, so every test starts
 * with no product key. Several asserts read the last line of GlobalLog.LogFile, so a log write
 * from anything running at the same time would break them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Installer;
using Installer.InstallerUtil;
using Installer.InstallTools;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DisableParallelization keeps this collection from running next to any other collection. The
    /// tests share the fixed product and test keys and the global log, and one rewrites a
    /// machine-wide registry value for a while.
    /// </summary>
    [CollectionDefinition("installtools", DisableParallelization = true)]
    public class InstallToolsCollection
    {
    }

    /// <summary>The installer's custom actions, on files, folders and registry values that each test makes.</summary>
    [Collection("installtools")]
    public class InstallToolsTests : IDisposable
    {
        /// <summary>
        /// Same key path that the ProductInfo class reads, so InstallProduct's values are what the
        /// product queries answer.
        /// </summary>
        const string ProductKey = @"Software\Zallanex Electric\ION Enterprise\6.0";
        /// <summary>
        /// Parent key for the version and service lists that the tests build; Dispose removes the
        /// whole tree.
        /// </summary>
        const string TestKey = @"SOFTWARE\WelriNixTests";
        const string AppId = "{35F6812A-FC7C-4881-A070-10D633AD6814}";
        /// <summary>
        /// A fresh Guid per instance keeps folders from separate tests and earlier runs apart.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "installtools-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The 8 hex characters of a Guid keep the name short and make a collision with a real
        /// service name unlikely.
        /// </summary>
        readonly string _service = "WelriNixTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly CommonClass _common = new CommonClass();
        readonly IONBusinessConfig _config = new IONBusinessConfig();

        public InstallToolsTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
            // throwOnMissingSubKey false, because most tests never create these keys.
            Registry.LocalMachine.DeleteSubKeyTree(ProductKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(TestKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\" + _service, false);
        }

        /// <summary>
        /// Creates parent folders first, so names like "sub/deep/b.config" work; returns the full
        /// path for calls that take one argument.
        /// </summary>
        string File(string name, string text)
        {
            var path = Path.Combine(_dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        string Read(string name) => System.IO.File.ReadAllText(Path.Combine(_dir, name));

        /// <summary>
        /// Reads the whole log, so this relies on the code under test having written its line last.
        /// </summary>
        static string LastLogLine() => System.IO.File.ReadAllLines(GlobalLog.LogFile).Last();

        /// <summary>Registry values that a product install leaves.</summary>
        void InstallProduct(string location)
        {
            // Password holds the output of GetEncryptedPassword, so reading it back through
            // GetProductInfoPassword checks a full encrypt-then-decrypt round trip with this CAId.
            // Location is the folder under which SetDBFolderPerms is expected to look.
            using (var key = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                key.SetValue("Location", location);
                key.SetValue("SetupType", "Standalone");
                key.SetValue("IONMachineName", "SQLHOST");
                key.SetValue("UserId", "ion");
                key.SetValue("CAId", "{88A2F911-F3E4-11d4-A134-00B0D02A9C38}");
                key.SetValue("Password", _config.GetEncryptedPassword("s3cret"));
            }
        }

        [Fact]
        public void SetupLogAppendsTimeStampedLinesMarkingErrors()
        {
            SetupLog.Write("first entry");
            // The stamp has the form yyyy-MM-dd HH:mm:ss.fff followed by one space before the
            // text.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} first entry$", LastLogLine());
            SetupLog.Write("second entry", true);
            // The error flag puts "ERROR: " between the stamp and the text.
            Assert.EndsWith(" ERROR: second entry", LastLogLine());
        }

        [Fact]
        public void StringLookupsAnswerFromTheStringTablesWithEscapesTurnedIntoCharacters()
        {
            // The text after the NUL must be ignored by the lookup.
            Assert.Equal("Restart", _common.GetGeneralString("Action\0junk"));
            Assert.Equal("Restart", _common.GetISDialogString("Action"));
            Assert.Equal("Restart", _common.GetInstallerSetupLogString("Action"));
            Assert.Equal("Unable to determine the install location.", _common.GetLogString("LOG_UNABLE_DETERMIN_INSTALL_LOCATION"));
            Assert.Equal("The file C:\\a.txt is locked by another process. Trying again.", _common.GetLogString("Installation_FileLockedAttempt", "C:\\a.txt"));
            // An unknown name gives an empty string rather than null or an exception.
            Assert.Equal("", _common.GetGeneralString("NoSuchName"));
            Assert.Equal(new InstallResources().ResourceStrings.GetType(), typeof(InstResources.ResourceStrings));

            // Private static method, reached by reflection. The verbatim input holds
            // backslash-letter pairs: "\r", "\n" and "\t" must each become the real control
            // character.
            var replace = typeof(CommonClass).GetMethod("ReplaceNewlineReturnInFormatString", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal("a\rb\r\nc\td", replace.Invoke(null, new object[] { @"a\rb\r\nc\td" }));

            // LCID 1036 is fr-FR. Action still reads "Restart" under that culture.
            _common.SetCultureInfoID(1036);
            Assert.Equal("fr-FR", Thread.CurrentThread.CurrentUICulture.Name);
            Assert.Equal("Restart", _common.GetGeneralString("Action"));
            // Restores the culture because it stays set on the thread after the test.
            _common.SetCultureInfoID(CultureInfo.InvariantCulture.LCID);
        }

        [Fact]
        public void TextHelpersCutAtNulAndEscapeXml()
        {
            // Only text before the first NUL survives; a leading NUL or null gives "".
            Assert.Equal("abc", CommonClass.RemoveWhiteSpace("abc\0def"));
            Assert.Equal("", CommonClass.RemoveWhiteSpace("\0abc"));
            Assert.Equal("", CommonClass.RemoveWhiteSpace(null));
            // The five XML special characters become entities, and the NUL again ends the text, so
            // the trailing "x" is dropped.
            Assert.Equal("a&lt;b&gt; &amp;&apos;&quot;", _common.UrlEncodeString("a<b> &'\"\0x"));
        }

        [Fact]
        public void OsType64BitReadsTheMachineArchitecture()
        {
            const string environment = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
            using (var key = Registry.LocalMachine.CreateSubKey(environment))
            {
                var old = key.GetValue("PROCESSOR_ARCHITECTURE");
                // Each read of osType64bit must reflect the value written just before, so the
                // property can't cache it.
                key.SetValue("PROCESSOR_ARCHITECTURE", "x86");
                Assert.False(CommonClass.osType64bit);
                key.SetValue("PROCESSOR_ARCHITECTURE", "AMD64");
                Assert.True(CommonClass.osType64bit);
                // Puts the machine value back, or removes it if it was absent before.
                if (old == null)
                    key.DeleteValue("PROCESSOR_ARCHITECTURE");
                else
                    key.SetValue("PROCESSOR_ARCHITECTURE", old);
            }
        }

        [Fact]
        public void TryReadFileWaitsForALockedFileAndGivesUpWhenItStaysLocked()
        {
            var path = File("locked.txt", "content");
            // FileShare.None makes every other open fail until the background thread disposes the
            // stream after 2 seconds.
            var lockHeld = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(2000);
                lockHeld.Dispose();
            });
            // TryReadFile must keep retrying for more than 2 seconds, log the locked-file line and
            // then return the content.
            Assert.Equal("content", CommonClass.TryReadFile(path));
            Assert.EndsWith("The file " + path + " is locked by another process. Trying again.", LastLogLine());

            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.ThrowsAny<IOException>(() => CommonClass.TryReadFile(path));
            // A missing file is expected to throw rather than return.
            Assert.Throws<FileNotFoundException>(() => CommonClass.TryReadFile(Path.Combine(_dir, "none.txt")));
        }

        /// <summary>
        /// Template with CRLF and tab layout, a "Customer ID" entry and a CommonFiles path whose
        /// first segment UpdateWebConfig replaces.
        /// </summary>
        const string WebConfig = "<appSettings>\r\n\t\t<add key=\"Customer Name\" value=\"Not set.\"/>\r\n\t\t<add key=\"Customer ID\" value=\"Not set.\"/>\r\n\t\t<add key=\"CommonFiles\" value=\"/IONEEM/webcontrols\"/>\r\n</appSettings>";

        [Fact]
        public void UpdateWebConfigFillsThePlaceholders()
        {
            File("web.config", WebConfig);
            // The trailing NUL on the path must be cut. "A & B" is expected as "A+%26+B" (space to
            // +, & to %26) and the quote as %22. The "Customer ID" entry becomes "Company Name",
            // and the layout must stay byte for byte.
            Assert.True(_common.UpdateWebConfig(_dir + "/web.config\0", "A & B", "Co\"rp", "ION"));
            var expected = "<appSettings>\r\n\t\t<add key=\"Customer Name\" value=\"A+%26+B\"/>\r\n\t\t<add key=\"Company Name\" value=\"Co%22rp\"/>\r\n\t\t<add key=\"CommonFiles\" value=\"/ION/webcontrols\"/>\r\n</appSettings>";
            Assert.Equal(expected, Read("web.config"));
            File("web2.config", WebConfig);
            // This variant takes the folder and the file name separately and must write the same
            // text.
            Assert.True(_config.UpdateWebConfig(_dir, "web2.config", "A & B", "Co\"rp", "ION"));
            Assert.Equal(expected, Read("web2.config"));
            Assert.False(_common.UpdateWebConfig(Path.Combine(_dir, "none.config"), "a", "b", "c"));
            Assert.False(_config.UpdateWebConfig(_dir, "none.config", "a", "b", "c"));
        }

        [Fact]
        public void ConfigElementValuesAreSet()
        {
            File("a.config", "<configuration><appSettings><add key=\"SSOEncryptionKey\" value=\"old\"/><add key=\"other\" value=\"x\"/></appSettings></configuration>");
            // Only the add element whose key attribute equals SSOEncryptionKey changes; the other
            // keeps "x".
            Assert.True(_config.SetConfigAddElementValue(_dir, "a.config", "key", "SSOEncryptionKey", "value", "new"));
            var doc = XDocument.Load(Path.Combine(_dir, "a.config"));
            Assert.Equal(new[] { "new", "x" }, doc.Descendants("add").Select(a => (string)a.Attribute("value")));
            // A target attribute equal to the match attribute is refused; so is an empty match
            // value on the next line.
            Assert.False(_config.SetConfigAddElementValue(_dir, "a.config", "key", "SSOEncryptionKey", "key", "new"));
            Assert.False(_config.SetConfigAddElementValue(_dir, "a.config", "key", "", "value", "new"));
            Assert.False(_config.SetConfigAddElementValue(_dir, "none.config", "key", "k", "value", "new"));

            File("b.config", "<Entries><Entry><key>SSOEncryptionKey</key><value>1</value></Entry><Entry><key>Other</key><value>2</value></Entry></Entries>");
            // SetConfigValue finds the Entry whose key child matches and rewrites its value child;
            // "Other" keeps 2.
            Assert.True(_config.SetConfigValue(_dir, "b.config", "Entry", "SSOEncryptionKey", "99"));
            Assert.Equal(new[] { "99", "2" }, XDocument.Load(Path.Combine(_dir, "b.config")).Descendants("value").Select(v => v.Value));
            Assert.False(_config.SetConfigValue(_dir, "none.config", "Entry", "x", "1"));
        }

        [Fact]
        public void IdentityConfigAddressesAudienceAndPolicyAreSet()
        {
            // The second policy has no action attribute, which lets the assert at 975 show that it
            // is left alone.
            File("id.config", "<c><issuer address=\"old\"/><issuerMetadata address=\"oldm\"/><audienceUris><add value=\"u0\"/></audienceUris><policy resource=\"r\" action=\"a\"/><policy resource=\"only\"/></c>");
            Assert.True(_config.SetIssuerBindingAddress(_dir, "id.config", "https://issuer"));
            Assert.True(_config.SetIssuerMetadataBindingAddress(_dir, "id.config", "https://meta"));
            // false appends, so u0 stays; true at 976 replaces the whole list with u2.
            Assert.True(_config.SetAudienceUri(_dir, "id.config", "https://u1", false));
            Assert.True(_config.SetPolicyService(_dir, "id.config", "https://svc", "isAuthorized"));
            var doc = XDocument.Load(Path.Combine(_dir, "id.config"));
            Assert.Equal("https://issuer", (string)doc.Root.Element("issuer").Attribute("address"));
            Assert.Equal("https://meta", (string)doc.Root.Element("issuerMetadata").Attribute("address"));
            Assert.Equal(new[] { "u0", "https://u1" }, doc.Descendants("audienceUris").Elements().Select(e => (string)e.Attribute("value")));
            Assert.Equal(new[] { "https://svc", "only" }, doc.Descendants("policy").Select(e => (string)e.Attribute("resource")));
            Assert.True(_config.SetAudienceUri(_dir, "id.config", "https://u2", true));
            Assert.Equal(new[] { "https://u2" }, XDocument.Load(Path.Combine(_dir, "id.config")).Descendants("audienceUris").Elements().Select(e => (string)e.Attribute("value")));
            Assert.False(_config.SetIssuerBindingAddress(_dir, "none.config", "x"));
            // A whitespace-only URI and, on the next line, an empty action are refused.
            Assert.False(_config.SetAudienceUri(_dir, "id.config", " ", true));
            Assert.False(_config.SetPolicyService(_dir, "id.config", "x", ""));
        }

        [Fact]
        public void DatabaseAndReportServerConfigsAreFilled()
        {
            // One full connection string, plus two strings for the EEM databases with
            // server=(local).
            const string db = "<Entries>\r\n<Entry><value xsi:type=\"xsd:string\">server=(local);database=ION_Data;uid=IONEEM;pwd=IONisgreat!;</value></Entry>\r\n<v>server=(local);database=ION_EEMData</v><v>server=(local);database=ION_EEMSystemLog</v>";
            File("db.config", db);
            // Pipe-separated lists pair up by position: S1/D1/u1/p1 and then S2/D2 with an empty
            // user and password. That second entry must become an integrated-security string under
            // the ION_Database2 key. "EEM" replaces (local) in the two EEM strings.
            Assert.True(_config.UpdateDBConfig(_dir, "db.config", "S1|S2", "EEM", "D1|D2", "u1|", "p1|"));
            var text = Read("db.config");
            Assert.Contains("<value xsi:type=\"xsd:string\">server=S1;database=D1;uid=u1;pwd=p1;</value>", text);
            Assert.Contains("ION_Database2</key>\r\n\t<value xsi:type=\"xsd:string\">Persist Security Info=False;Integrated Security=SSPI;database=D2;server=S2;</value>", text);
            Assert.Contains("server=EEM;database=ION_EEMData", text);
            Assert.Contains("server=EEM;database=ION_EEMSystemLog", text);
            File("db2.config", db);
            // One database against two servers is a count mismatch, so the call fails and the file
            // must stay exactly as written.
            Assert.False(_config.UpdateDBConfig(_dir, "db2.config", "S1|S2", "EEM", "D1", "u1", "p1"));
            Assert.Equal(db, Read("db2.config"));

            File("rs.config", "[ServerName]/[ReportServer]");
            // [ServerName] and [ReportServer] are replaced by the server name and the report
            // server name.
            Assert.True(_config.UpdateRSConfig(_dir, "rs.config", "SQL1", "ReportServer"));
            Assert.Equal("SQL1/ReportServer", Read("rs.config"));
            Assert.False(_config.UpdateRSConfig(_dir, "none.config", "a", "b"));
        }

        [Fact]
        public void StringsInFilesAreReplaced()
        {
            File("f.txt", "pwd=OLD;key=GUID;id=GUID");
            // The three steps run in order on one file: the old DTS password becomes
            // "<DTS_PASSWORD_HASH>", "pwd" becomes "password", and then each "GUID" is replaced.
            Assert.True(_config.replaceDTSPasswordinFile(_dir, "f.txt", "OLD"));
            Assert.True(_config.replaceStringInFile(_dir, "f.txt", "pwd", "password"));
            Assert.True(_config.replaceStringInFileWithGuid(_dir, "f.txt", "GUID"));
            var parts = Read("f.txt").Split(';');
            Assert.Equal("password=<DTS_PASSWORD_HASH>", parts[0]);
            // Substring(4) skips "key=" and Substring(3) skips "id=". The two GUIDs must differ,
            // so each occurrence gets its own new value.
            Assert.True(Guid.TryParse(parts[1].Substring(4), out var first) && Guid.TryParse(parts[2].Substring(3), out var second) && first != second);
            Assert.False(_config.replaceStringInFile(_dir, "none.txt", "a", "b"));
            // An empty search string is refused.
            Assert.False(_config.replaceStringInFile(_dir, "f.txt", "", "b"));
            Assert.True(Guid.TryParse(_config.getNewGuid(), out _));

            File("sub/a.config", @"path=C:\Data\old");
            File("sub/deep/b.config", @"PATH=c:\data\old");
            File("sub/c.txt", @"path=C:\Data\old");
            // The walk goes into subfolders, touches only *.config and ignores case.
            // "PATH=c:\data\old" becomes "PATH=D:/Data\old", and only the matched part changes.
            Assert.True(_config.ReplaceStringInAllFiles(Path.Combine(_dir, "sub"), "*.config", @"C:\Data", @"D:/Data"));
            Assert.Equal("path=D:/Data\\old", Read("sub/a.config"));
            Assert.Equal("PATH=D:/Data\\old", Read("sub/deep/b.config"));
            Assert.Equal(@"path=C:\Data\old", Read("sub/c.txt"));
            File("sub/x86.config", @"path=C:\Program Files (x86)\App");
            // The parentheses in the search text must match literally.
            Assert.True(_config.ReplaceStringInAllFiles(Path.Combine(_dir, "sub"), "*.config", @"C:\Program Files (x86)", @"D:\Apps"));
            Assert.Equal(@"path=D:\Apps\App", Read("sub/x86.config"));
            // A missing folder still counts as success, while a whitespace-only replacement on the
            // next line is refused.
            Assert.True(_config.ReplaceStringInAllFiles(Path.Combine(_dir, "none"), "*.config", "a", "b"));
            Assert.False(_config.ReplaceStringInAllFiles(_dir, "*.config", "a", " "));
        }

        [Fact]
        public void RandomKeyGoesIntoBothFilesAndAFailureInEitherIsReported()
        {
            File("sso.config", "<Entries><Entry><key>SSOEncryptionKey</key><value>1</value></Entry></Entries>");
            File("web.config", "<configuration><add key=\"SSOEncryptionKey\" value=\"1\"/></configuration>");
            Assert.True(_config.replaceStringInFilesWithRandom(_dir, "sso.config", _dir, "web.config", "unused"));
            var key = XDocument.Load(Path.Combine(_dir, "sso.config")).Descendants("value").Single().Value;
            // Seven digits with no leading zero, so the key lies from 1000000 to 9999999, and both
            // files must hold the same one.
            Assert.Matches("^[1-9][0-9]{6}$", key);
            Assert.Equal(key, (string)XDocument.Load(Path.Combine(_dir, "web.config")).Descendants("add").Single().Attribute("value"));
            // A missing file on either side makes the whole call fail.
            Assert.False(_config.replaceStringInFilesWithRandom(_dir, "none.config", _dir, "web.config", "unused"));
            Assert.False(_config.replaceStringInFilesWithRandom(_dir, "sso.config", _dir, "none.config", "unused"));
        }

        [Fact]
        public void AddWebConfigElementAddsOnceAndCreatesTheMissingPath()
        {
            var path = File("add.config", "<configuration><appSettings/></configuration>");
            const string element = "<add name=\"db\" connectionString=\"x\"/>";
            // The mode text is read without regard to case ("True", "true"). The second call must
            // not add a second element, and the missing connectionStrings element is created.
            Assert.True(_config.AddWebConfigElement(path, element, "the database", "/configuration/connectionStrings", "True"));
            Assert.True(_config.AddWebConfigElement(path, element, "the database", "/configuration/connectionStrings", "true"));
            var strings = XDocument.Load(path).Root.Element("connectionStrings");
            Assert.Single(strings.Elements("add"));
            // The description goes in as an XML comment inside the new element's parent.
            Assert.Equal("the database", strings.Nodes().OfType<XComment>().Single().Value);
            // With "False" a missing path is not created, "maybe" is refused even though the path
            // now exists, and a path outside the root element fails.
            Assert.False(_config.AddWebConfigElement(path, element, null, "/configuration/missing", "False"));
            Assert.False(_config.AddWebConfigElement(path, element, null, "/configuration/connectionStrings", "maybe"));
            Assert.False(_config.AddWebConfigElement(path, element, null, "/other/x", "True"));
        }

        [Fact]
        public void ProductRegistryValuesAnswerTheProductQuestions()
        {
            // Starts from no product key even if an earlier run left one.
            Registry.LocalMachine.DeleteSubKeyTree(ProductKey, false);
            Assert.False(_config.IsProductInstalled());
            Assert.Equal("", _config.GetProductInfoUser());
            Assert.Equal("", _config.GetProductInfoConnectionString());
            // An empty product key still counts as not installed. SetDBFolderPerms then has no
            // Location and returns the log text followed by two newlines.
            Registry.LocalMachine.CreateSubKey(ProductKey).Dispose();
            Assert.False(_config.SetDBFolderPerms(out var none));
            Assert.StartsWith("Unable to determine the install location.\n\n", none);
            Assert.False(_config.IsProductInstalled());

            InstallProduct(_dir);
            Assert.True(_config.IsProductInstalled());
            // The pipe-separated list is matched without regard to case: "standalone" accepts the
            // stored "Standalone".
            Assert.True(_config.IsSetupTypeAllowed("Client|standalone"));
            Assert.False(_config.IsSetupTypeAllowed("Client|Server"));
            Assert.Equal("ion", _config.GetProductInfoUser());
            Assert.Equal("s3cret", _config.GetProductInfoPassword());
            // Built from IONMachineName, the master database, UserId and the decrypted password.
            Assert.Equal("server=SQLHOST;database=master;uid=ion;pwd=s3cret;", _config.GetProductInfoConnectionString());
            var encrypted = _config.GetEncryptedPassword("s3cret");
            // Two encryptions of the same password must differ, and neither may contain the plain
            // text.
            Assert.NotEqual(encrypted, _config.GetEncryptedPassword("s3cret"));
            Assert.DoesNotContain("s3cret", encrypted);
        }

        [Fact]
        public void DatabaseFoldersAreOpenedToUsers()
        {
            InstallProduct(_dir);
            var backups = Path.Combine(_dir, @"config\cfg\DBBackups");
            var archives = Path.Combine(_dir, @"config\cfg\Archives\Data");
            // Created with forward slashes so the folders exist on this host. The expected
            // messages keep the backslash paths.
            Directory.CreateDirectory(backups.Replace('\\', '/'));
            Directory.CreateDirectory(archives.Replace('\\', '/'));
            Assert.True(_config.SetDBFolderPerms(out var granted));
            // DBBackups is granted first and Archives\Data last.
            Assert.StartsWith("Users were given read and write access to " + backups, granted);
            Assert.EndsWith("Users were given read and write access to " + archives, granted);
            var mode = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("stat", "-c %A \"" + archives.Replace('\\', '/') + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Every user must now have read, write and search permission on the archive folder.
            Assert.Equal("drwxrwxrwx", mode.StandardOutput.ReadToEnd().Trim());
        }

        [Fact]
        public void CompareProductInfoVersionMatchesAWholeTextNode()
        {
            // The spaces around " 6.1 " make that node unequal to "6.1", because the whole text is
            // compared.
            var path = File("productinfo.xml", "<ProductInfo><Version>6.0</Version><Name> 6.1 </Name></ProductInfo>");
            Assert.True(_config.CompareProductInfoVersion(path, "6.0"));
            Assert.False(_config.CompareProductInfoVersion(path, "6.1"));
            // An empty path or a missing file gives false.
            Assert.False(_config.CompareProductInfoVersion("", "6.0"));
            Assert.False(_config.CompareProductInfoVersion(Path.Combine(_dir, "none.xml"), "6.0"));
        }

        [Fact]
        public void CheckSupportedVersionFindsExactOrHigherVersions()
        {
            const string versions = TestKey + @"\Versions";
            // Subkeys 9.0 with service pack 1 and 10.0 with service pack 3.
            foreach (var (version, servicePack) in new[] { ("9.0", 1), ("10.0", 3) })
                using (var key = Registry.LocalMachine.CreateSubKey(versions + "\\" + version))
                    key.SetValue("ServicePack", servicePack.ToString());
            // A comma list passes when any entry exists: 8.0 is absent but 10.0 is present.
            Assert.True(_config.CheckSupportedVersion(versions, "8.0,10.0", ""));
            // The service pack is a minimum: 3 meets "2" but not "4".
            Assert.True(_config.CheckSupportedVersion(versions, "10.0", "2"));
            Assert.False(_config.CheckSupportedVersion(versions, "10.0", "4"));
            // A trailing * accepts that version or higher, so 10.0 satisfies "9.5*" and nothing
            // satisfies "11.0*".
            Assert.True(_config.CheckSupportedVersion(versions, "9.5*", ""));
            Assert.False(_config.CheckSupportedVersion(versions, "11.0*", ""));
            Assert.False(_config.CheckSupportedVersion(TestKey + @"\None", "9.0", ""));
        }

        [Fact]
        public void EnterpriseServicesStartStopAndReport()
        {
            const string list = TestKey + @"\Services";
            // The list's subkey names are the services. NotInstalledService has no service key and
            // must not make the calls fail.
            Registry.LocalMachine.CreateSubKey(list + "\\" + _service).Dispose();
            Registry.LocalMachine.CreateSubKey(list + "\\NotInstalledService").Dispose();
            using (var service = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + _service))
                service.SetValue("Start", 3);
            Assert.True(_config.StartEnterpriseServices(1000, list));
            Assert.True(_config.AreEnterpriseServicesStopped(list));
            using (var service = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + _service))
                service.SetValue("Start", 2);
            Assert.True(_config.StartEnterpriseServices(1000, list));
            Assert.False(_config.AreEnterpriseServicesStopped(list));
            Assert.True(_config.StopEnterpriseServices(1000, list));
            Assert.True(_config.AreEnterpriseServicesStopped(list));
            // A missing list key makes start, stop and the stopped check all return false.
            Assert.False(_config.StartEnterpriseServices(1000, TestKey + @"\None"));
            Assert.False(_config.StopEnterpriseServices(1000, TestKey + @"\None"));
            Assert.False(_config.AreEnterpriseServicesStopped(TestKey + @"\None"));
        }

        [Fact]
        public void PropertyValueHelpers()
        {
            Environment.SetEnvironmentVariable("WELRINIX_TEST_DIR", "/opt/x");
            // %NAME% is replaced by the environment variable's value.
            Assert.Equal("/opt/x/bin", _config.SetStringPropertyValue("%WELRINIX_TEST_DIR%/bin"));
            // Only "true", in any case and after trimming, counts as true: " True " passes, while
            // "yes" and null fail.
            Assert.Equal((true, false, false), (_config.FailIfValueIsFalse(" True "), _config.FailIfValueIsFalse("yes"), _config.FailIfValueIsFalse(null)));
            // The mirror of the previous check: only "TRUE" fails, and "yes" passes.
            Assert.Equal((false, true, true), (_config.FailIfValueIsTrue("TRUE"), _config.FailIfValueIsTrue("false"), _config.FailIfValueIsTrue("yes")));
            // Every key here is expected to be refused: lowercase letters, a different third
            // group, a leading letter, a five-digit first group and null.
            Assert.False(_config.ValidateProductKey("12-34-370-abc-1234"));
            Assert.False(_config.ValidateProductKey("12-34-372-ABC-1234"));
            Assert.False(_config.ValidateProductKey("X12-34-370-ABC-1234"));
            Assert.False(_config.ValidateProductKey("12345-34-370-ABC-1234"));
            Assert.False(_config.ValidateProductKey(null));
        }

        [Fact]
        public void ObjectFactoryConfigurationIsWrittenByTheFrameworkInItsFolder()
        {
            var framework = typeof(Framework.Common.Factory.Support.ObjectFactoryWrapper).Assembly.Location;
            // ObjectFactoryTools looks for Framework.dll in the target folder, so the assembly
            // that defines ObjectFactoryWrapper is copied there.
            System.IO.File.Copy(framework, Path.Combine(_dir, "Framework.dll"));
            var tools = new ObjectFactoryTools();
            // The empty entry between the commas is dropped, and the remaining order is kept.
            Assert.True(tools.GenerateObjectFactoryConfiguration(_dir, "Core,,Devices,Reports"));
            var categories = XDocument.Load(Path.Combine(_dir, "ObjectFactory.config")).Root.Elements("category");
            Assert.Equal(new[] { "Core", "Devices", "Reports" }, categories.Select(c => (string)c.Attribute("name")));

            var empty = Path.Combine(_dir, "empty");
            Directory.CreateDirectory(empty);
            Assert.False(tools.GenerateObjectFactoryConfiguration(empty, "Core"));
            // Substring(24) skips the 23-character stamp and its space, leaving the text from
            // "ERROR: ".
            Assert.Equal("ERROR: Unable to find the Framework assembly in folder: " + empty, LastLogLine().Substring(24));
            // Null categories and a missing folder both give false.
            Assert.False(tools.GenerateObjectFactoryConfiguration(_dir, null));
            Assert.False(tools.GenerateObjectFactoryConfiguration(Path.Combine(_dir, "nowhere"), "Core"));
        }
    }
}
