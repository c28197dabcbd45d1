/*
 * Configures an installed application during setup and undoes part of that on removal. Install
 * reads the target directory and a startup flag from the installer context and points a fixed list
 * of per-executable .exe.config files at a SQLite database file in that directory. It also sets a
 * SQL Server entry and FTP settings in each file, registers a background monitor and can add a
 * per-user autostart value. Each helper loads, edits and saves one config file on its own, so
 * later helpers see the earlier saves. Uninstall unregisters the monitor and removes the autostart
 * value before base removal.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Xml;

namespace DucomentManagerInstaller
{
    /// <summary>
    /// RunInstaller(true) lets the installer host find and run this class as a custom action.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerConfiguration : Installer
    {
        /// <summary>
        /// Created in InitializeComponent and released in Dispose; nothing else in this class uses
        /// it.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only when called through Dispose, not from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion

        public InstallerConfiguration()
        {
            // Must run before Dispose can release the container.
            InitializeComponent();
        }

        /// <summary>
        /// Installs the specified saved state.
        /// </summary>
        /// <param name="stateSaver">The saved state.</param>
        public override void Install(IDictionary stateSaver)
        {
            // Both values come from the setup's custom action data; a missing key yields null.
            string targetdir = Context.Parameters["targetdir"];
            string startup = Context.Parameters["startup"];

            // Base installers run before any config file is touched, so a failure there leaves the
            // files unedited.
            base.Install(stateSaver);

            // The database path is targetdir without its last character plus
            // "DocumentmanagerBase.db". For example, "C:\DM\\" becomes
            // "C:\DM\DocumentmanagerBase.db". An empty targetdir throws here, and a null one fails
            // on this line. The &quot; entities are parsed by the InnerXml assignment and stored
            // as real quotation marks in the attribute.
            string strConn4SqlLite = @"metadata=res://*/DMModel4SqlLite.csdl|res://*/DMModel4SqlLite.ssdl|res://*/DMModel4SqlLite.msl;provider=System.Data.SQLite;provider connection string=&quot;data source=" + targetdir.Substring(0, targetdir.Length - 1) + @"DocumentmanagerBase.db&quot;";

            // Each block rewrites one executable's config in the order connection string, SQL
            // Server entry, FTP. A missing file makes XmlDocument.Load throw, which ends Install
            // at that point with earlier files already saved.
            var strExePath = targetdir + @"/DocumentImport.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/DocumentMoving.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/DocumentRecycleBin.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/DocumentSearch.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/ForgotPassword.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/Login.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/MainBoard.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/Registeration.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/RepeatDocumentCheck.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/SystemFolderManagement.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/UserFolderManagement.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/SoftwareSetting.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/ContactInfoManagement.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            // Only this executable gets a template path, built the same way as the database path:
            // "C:\DM\\" gives "C:\DM\template.xls". Unlike the other helpers, this one throws if
            // the key is absent.
            PersisitAppSetting(strExePath, "ContacterTemplate", targetdir.Substring(0, targetdir.Length - 1) + @"template.xls");
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/EmailSystem.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/SystemRecommend.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/TemporaryShared.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/TemporaryShareSetting.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/BackendMonitor.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/EnterpriseContactInfoManager.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/MessageCenter.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/EnterpriseFeedBack.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/DocumentLibrary.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);

            strExePath = targetdir + @"/NornetoEBook.exe.config";
            PersistConfiguration(strExePath, strConn4SqlLite);
            PersistSource(strExePath);
            PersistFTP(strExePath);


            // The monitor is started and not waited on, so Install goes on while it registers
            // itself.
            Process.Start(targetdir + @"/BackendMonitor.exe", "/install");

            // Only the exact string "1" enables autostart; null or any other value skips it.
            if (startup == "1")
            {
                // GetFullPath turns the combined path into an absolute one before it is stored in
                // the registry.
                SetStartup(Path.GetFullPath(targetdir + @"/文管大师"));
            }

            // The check avoids an exception only in the usual case; a file removed between the two
            // calls would still make Delete run on nothing.
            if (File.Exists(targetdir + @"/loginTag"))
                File.Delete(targetdir + @"/loginTag");
        }

        /// <summary>
        /// Uninstalls the specified saved state.
        /// </summary>
        /// <param name="savedState">The saved state.</param>
        public override void Uninstall(IDictionary savedState)
        {
            // Uses the same targetdir parameter as Install, so the monitor path matches the one
            // started there.
            string strPath = Context.Parameters["targetdir"];
            // The monitor is unregistered before base.Uninstall runs, and is waited on so that its
            // files are not removed while it runs.
            Process proc = Process.Start(strPath + @"/BackendMonitor.exe", "/uninstall");
            proc.WaitForExit();
            // Removes the value SetStartup may have written; it does nothing when the value is
            // absent.
            DeleteStartup();

            // Base removal runs last, after the monitor has exited and the registry value is gone.
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Replaces the connectionString of the DMBaseEntities4SqlLite entry with configValue. A
        /// file without that entry is left unsaved and unchanged, and the matched element must
        /// carry a connectionString attribute.
        /// </summary>
        private void PersistConfiguration(string configFilePath, string configValue)
        {
            var xmlDoc = new XmlDocument();
            // With no resolver, no external DTD or entity is fetched while the file loads.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(configFilePath);
            // The placeholder swap gives the XPath
            // "/configuration/connectionStrings/add[@name='DMBaseEntities4SqlLite']"; only the
            // first match is edited.
            XmlNode node = xmlDoc.SelectSingleNode("/configuration/connectionStrings/add[@name='?']".Replace("?", "DMBaseEntities4SqlLite"));
            if (node == null)
            {
                return;
            }
            // Assigning InnerXml parses entity references, so &quot; in configValue ends up as a
            // quotation mark in the attribute.
            if (node.Attributes != null) node.Attributes["connectionString"].InnerXml = configValue;
            xmlDoc.Save(configFilePath);
        }

        /// <summary>
        /// Works like PersistConfiguration but targets the DMBaseEntities4SqlServer entry and
        /// writes a fixed value instead of a parameter.
        /// </summary>
        private void PersistSource(string configFilePath)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(configFilePath);
            XmlNode node = xmlDoc.SelectSingleNode("/configuration/connectionStrings/add[@name='?']".Replace("?", "DMBaseEntities4SqlServer"));
            if (node == null)
            {
                return;
            }
            // The value is set through InnerXml, so its trailing &quot; is stored as a quotation
            // mark.
            if (node.Attributes != null)
                node.Attributes["connectionString"].InnerXml = @"metadata=res://*/DMBaseEntities4SqlServer.csdl|res://*/DMBaseEntities4SqlServer.ssdl|res://*/DMBaseEntities4SqlServer.msl;provider=System.Data.SqlClient;BHQbXis2nubw4ewW8S8yt47002m4stoaiI9wUYha17qVMiiX2cBtRElEKerjn2a1nOYT6n3ALL81+/m4um5V1Q7u/0lIP5+OGzbUe6jH7mWI5qgt03EJugeAy5xYnmJWcnoht89aga+EjXrUQhsqQ98HmN8gSmSJ9kL1rH59bRU=;Initial Catalog=DocumentManagerBase;Persist Security Info=True;R6aPFkOYoysaBW0n+HjSYUR53s9R9b8LqxdC53qmnGPvWWciuAKiXUuJtAqUYAEz92lVv8KhZn6BbAa8BnMC9ydxH2H05xwtQ90FD4Sqj5Y1RT9j9f+kGVT9sbu/OlRzgZEm6mMjgNMkArWMHy7pZfMFTPLaRhdRyJuzTVRCcMw=;MpLjl3Eq914XWKRd4bO9tzd+vnvXSMgi9wOkciJgGJLb0iCli/J0tPZs62Z1yP38ySF4cXKSBkNRow7LndAwV+4et7+iljJJRw2rJth/o6e4lgsy/6N5/t7CooRAlBJVKD3VJLYCa06Qieu3KNzRS9CWTuC1yacY8hIQbW1yo78=;MultipleActiveResultSets=True&quot;";
            xmlDoc.Save(configFilePath);
        }

        /// <summary>
        /// Updates FtpUrl and FtpPwd under appSettings. Each key is skipped when absent, and the
        /// file is saved even when neither changed.
        /// </summary>
        private void PersistFTP(string configFilePath)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(configFilePath);
            // FtpUrl is set to a fixed address whatever the setup parameters hold.
            XmlNode node = xmlDoc.SelectSingleNode("/configuration/appSettings/add[@key='?']".Replace("?", "FtpUrl"));
            if (node != null)
                if (node.Attributes != null) node.Attributes["value"].InnerXml = @"ftp://203.0.113.10:21/";

            node = xmlDoc.SelectSingleNode("/configuration/appSettings/add[@key='?']".Replace("?", "FtpPwd"));
            // The password is the setup's ftppwd parameter, so none is held in this code. Without
            // it the file keeps its own value.
            string ftpPwd = Context.Parameters["ftppwd"];
            // The password is set through Value, not InnerXml, so it is stored literally: "a&b"
            // stays "a&b" and is escaped on save instead of being parsed as markup.
            if (node != null && ftpPwd != null)
                if (node.Attributes != null) node.Attributes["value"].Value = ftpPwd;
            xmlDoc.Save(configFilePath);
        }

        /// <summary>
        /// Sets one appSettings value by key. A missing key throws ArgumentException naming the
        /// file and key, which propagates out of Install.
        /// </summary>
        private void PersisitAppSetting(string configFilePath, string keyName, string configValue)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(configFilePath);
            XmlNode node = xmlDoc.SelectSingleNode("/configuration/appSettings/add[@key='?']".Replace("?", keyName));
            if (node == null)
            {
                throw new ArgumentException("File: " + configFilePath + ". Can not find <add key='" + keyName + "' value=/> configuration item.");
            }
            // InnerXml parses configValue as markup, so a value containing '&' or '<' must already
            // be escaped.
            if (node.Attributes != null) node.Attributes["value"].InnerXml = configValue;
            xmlDoc.Save(configFilePath);
        }
        /// <summary>
        /// 删除开机启动
        /// </summary>
        private void DeleteStartup()
        {
            // Uses the current user's hive, so only the installing user's autostart entry is
            // affected.
            RegistryKey local = Registry.CurrentUser;
            RegistryKey runs = local.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (runs != null)
            {
                string[] runsName = runs.GetValueNames();
                // The name is checked first because DeleteValue(string) throws when the value does
                // not exist.
                if (runsName.Contains("DocumentManager"))
                {
                    runs.DeleteValue("DocumentManager");
                }
            }
            // The null-conditional call covers a Run key that could not be opened.
            runs?.Close();
        }

        /// <summary>
        /// 设置开机启动
        /// </summary>
        /// <param name="path"></param>
        private void SetStartup(string path)
        {
            // Writes the "DocumentManager" value that DeleteStartup later looks for; both must use
            // the same name.
            RegistryKey local = Registry.CurrentUser;
            RegistryKey key = local.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // A missing Run key is not created; autostart is then silently skipped.
            if (key == null)
            {
                return;
            }
            key.SetValue("DocumentManager", path);
            key.Close();
        }
    }
}
