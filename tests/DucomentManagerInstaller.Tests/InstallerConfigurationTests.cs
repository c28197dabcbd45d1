/*
 * Tests an installer that fills module configs, sets or clears a startup entry and launches the
 * backend monitor. Each test builds its own temporary target folder with one config per module
 * from Template and a copy of the monitor stub. It then creates InstallerConfiguration with
 * targetdir and startup parameters and calls Install or Uninstall directly, with no host. Results
 * are read back through XPath, the current user's Run key and the log the monitor stub writes
 * beside itself. The Run key is real machine state shared by all tests, so tests that check it
 * first set or clear the value themselves.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace DucomentManagerInstaller.Tests
{
    public class InstallerConfigurationTests
    {
        /// <summary>
        /// Opened under HKCU, so values written here persist across tests and runs on this machine.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Each name becomes "&lt;name&gt;.exe.config" in the target folder; the missing-config
        /// test shows every one is required.
        /// </summary>
        private static readonly string[] Modules =
        {
            "DocumentImport", "DocumentMoving", "DocumentRecycleBin", "DocumentSearch", "ForgotPassword", "Login", "MainBoard",
            "Registeration", "RepeatDocumentCheck", "SystemFolderManagement", "UserFolderManagement", "SoftwareSetting",
            "ContactInfoManagement", "EmailSystem", "SystemRecommend", "TemporaryShared", "TemporaryShareSetting",
            "BackendMonitor", "EnterpriseContactInfoManager", "MessageCenter", "EnterpriseFeedBack", "DocumentLibrary",
            "NornetoEBook"
        };

        /// <summary>
        /// Every entry starts empty so the tests can see what Install writes; the failure test
        /// removes the ContacterTemplate entry from this text.
        /// </summary>
        private const string Template =
            "<configuration><connectionStrings>" +
            "<add name=\"DMBaseEntities4SqlLite\" connectionString=\"\" />" +
            "<add name=\"DMBaseEntities4SqlServer\" connectionString=\"\" />" +
            "</connectionStrings><appSettings>" +
            "<add key=\"FtpUrl\" value=\"\" /><add key=\"FtpPwd\" value=\"\" /><add key=\"ContacterTemplate\" value=\"\" />" +
            "</appSettings></configuration>";

        public InstallerConfigurationTests()
        {
            // Windows always has the Run key; Mono's registry has it only once it is created.
            Registry.CurrentUser.CreateSubKey(RunKey).Close();
        }

        /// <summary>
        /// A fresh target folder as the setup leaves it: the module configs and the monitor.
        /// </summary>
        private static string NewTargetDir()
        {
            // The "N" format gives 32 hex digits with no dashes, so each test works in its own
            // folder.
            var dir = Path.Combine(Path.GetTempPath(), "dm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var module in Modules)
            {
                File.WriteAllText(Path.Combine(dir, module + ".exe.config"), Template);
            }
            // Taken from the test output folder, so the monitor stub must be built there; its log
            // then lands in dir because it writes beside its own exe.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackendMonitor.exe"), Path.Combine(dir, "BackendMonitor.exe"));
            return dir;
        }

        /// <summary>
        /// The installer as the host hands it over: targetdir with two trailing separators.
        /// </summary>
        private static InstallerConfiguration NewInstaller(string dir, string startup)
        {
            var installer = new InstallerConfiguration { Context = new InstallContext() };
            // The assertions expect paths such as dir + "/template.xls", so the installer must
            // collapse the "//" into one separator.
            installer.Context.Parameters["targetdir"] = dir + "//";
            installer.Context.Parameters["startup"] = startup;
            return installer;
        }

        private static string Read(string dir, string module, string xpath)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(Path.Combine(dir, module + ".exe.config"));
            // Gives null when the XPath matches nothing, which the Login check relies on; an
            // attribute node's Value is its unescaped text.
            return xmlDoc.SelectSingleNode(xpath)?.Value;
        }

        private static string RunValue()
        {
            using (var runs = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // GetValue gives null when the value is absent, which the tests read as no startup
                // entry.
                return (string)runs.GetValue("DocumentManager");
            }
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about 10 s in all, and returns whatever it last read,
        /// possibly fewer lines, so a slow monitor fails the assertion instead of hanging.
        /// </summary>
        private static string[] MonitorLog(string dir, int lines)
        {
            var logPath = Path.Combine(dir, "BackendMonitor.log");
            // Install does not wait on the monitor, so its log is polled briefly.
            var log = new string[0];
            for (var i = 0; i < 100 && log.Length < lines; i++)
            {
                Thread.Sleep(100);
                log = File.Exists(logPath) ? File.ReadAllLines(logPath) : log;
            }
            return log;
        }

        [Fact]
        public void Install_WritesModuleSettingsAndDeletesLoginTag()
        {
            var dir = NewTargetDir();
            // Login gets a config with no connection strings, and a loginTag file is planted for
            // Install to delete.
            File.WriteAllText(Path.Combine(dir, "Login.exe.config"), "<configuration><appSettings /></configuration>");
            File.WriteAllText(Path.Combine(dir, "loginTag"), "");

            var installer = NewInstaller(dir, "0");
            // The "&" checks that the password is stored as XML text and reads back unchanged, not
            // escaped twice.
            installer.Context.Parameters["ftppwd"] = "p&ss";
            installer.Install(new Hashtable());

            foreach (var module in Modules.Where(m => m != "Login"))
            {
                // With dir "/tmp/dm-x", passed as "/tmp/dm-x//", the data source is expected as
                // "/tmp/dm-x/DocumentmanagerBase.db".
                Assert.Equal("metadata=res://*/DMModel4SqlLite.csdl|res://*/DMModel4SqlLite.ssdl|res://*/DMModel4SqlLite.msl;provider=System.Data.SQLite;provider connection string=\"data source=" + dir + "/DocumentmanagerBase.db\"",
                    Read(dir, module, "/configuration/connectionStrings/add[@name='DMBaseEntities4SqlLite']/@connectionString"));
                var server = Read(dir, module, "/configuration/connectionStrings/add[@name='DMBaseEntities4SqlServer']/@connectionString");
                Assert.StartsWith("metadata=res://*/DMBaseEntities4SqlServer.csdl", server);
                Assert.Contains(";Initial Catalog=DocumentManagerBase;Persist Security Info=True;", server);
                Assert.EndsWith("MultipleActiveResultSets=True\"", server);
                // No parameter supplies this address, so the installer writes a fixed value.
                Assert.Equal("ftp://203.0.113.10:21/", Read(dir, module, "/configuration/appSettings/add[@key='FtpUrl']/@value"));
                Assert.Equal("p&ss", Read(dir, module, "/configuration/appSettings/add[@key='FtpPwd']/@value"));
            }
            // Only ContactInfoManagement gets a template path; other modules keep the empty value
            // from Template.
            Assert.Equal(dir + "/template.xls", Read(dir, "ContactInfoManagement", "/configuration/appSettings/add[@key='ContacterTemplate']/@value"));
            Assert.Equal("", Read(dir, "DocumentImport", "/configuration/appSettings/add[@key='ContacterTemplate']/@value"));
            // A module without the entries is skipped, not given them.
            Assert.Null(Read(dir, "Login", "/configuration/connectionStrings"));
            Assert.False(File.Exists(Path.Combine(dir, "loginTag")));
        }

        [Fact]
        public void Install_StartsBackendMonitorWithInstallSwitch()
        {
            var dir = NewTargetDir();

            NewInstaller(dir, null).Install(new Hashtable());

            Assert.Equal(new[] { "/install" }, MonitorLog(dir, 1));
        }

        [Fact]
        public void Install_SetsLoginStartupOnlyWhenStartupIsOne()
        {
            // Clears any value left by earlier tests; false makes an absent value no error.
            using (var runs = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                runs.DeleteValue("DocumentManager", false);
            }

            // "true" is not "1", so no Run value may appear.
            NewInstaller(NewTargetDir(), "true").Install(new Hashtable());
            Assert.Null(RunValue());

            var dir = NewTargetDir();
            NewInstaller(dir, "1").Install(new Hashtable());
            // The expected value is dir joined with that fixed file name, not a path to Login.exe.
            Assert.Equal(Path.Combine(dir, "文管大师"), RunValue());
        }

        [Fact]
        public void Uninstall_StartsBackendMonitorAndRemovesLoginStartup()
        {
            var dir = NewTargetDir();
            using (var runs = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                // Plants the value an earlier install with startup "1" would leave.
                runs.SetValue("DocumentManager", Path.Combine(dir, "文管大师"));
            }

            // Null stands for no saved install state.
            NewInstaller(dir, null).Uninstall(null);
            Assert.Null(RunValue());
            // A second uninstall finds no value and still succeeds.
            NewInstaller(dir, null).Uninstall(null);

            // Each Uninstall starts the monitor once, so two runs append two lines to its log.
            Assert.Equal(new[] { "/uninstall", "/uninstall" }, MonitorLog(dir, 2));
        }

        [Fact]
        public void Install_FailsWhenAModuleConfigIsMissing()
        {
            var dir = NewTargetDir();
            // Only the last module's config is removed, so the exception shows the check reaches
            // the end of the list.
            File.Delete(Path.Combine(dir, "NornetoEBook.exe.config"));

            Assert.Throws<FileNotFoundException>(() => NewInstaller(dir, null).Install(new Hashtable()));
        }

        [Fact]
        public void Install_FailsWhenContactInfoManagementLacksContacterTemplate()
        {
            var dir = NewTargetDir();
            var configPath = Path.Combine(dir, "ContactInfoManagement.exe.config");
            // The ContacterTemplate entry is stripped, leaving the other entries intact.
            File.WriteAllText(configPath, Template.Replace("<add key=\"ContacterTemplate\" value=\"\" />", ""));

            var ex = Assert.Throws<ArgumentException>(() => NewInstaller(dir, null).Install(new Hashtable()));

            // The message must name both the file and the missing key.
            Assert.Contains("ContactInfoManagement.exe.config", ex.Message);
            Assert.Contains("ContacterTemplate", ex.Message);
        }
    }
}
