/*
 * Installer custom action that finds which of two Visual Studio versions are present in the local
 * machine registry and, for each one, copies an .Addin XML file from the folder holding this
 * assembly into that version's addins folder under the user's Documents. It then rewrites three
 * paths in the copy: the host version, the add-in assembly path and the options page assembly
 * path. Install records each copied path in stateSaver under a key built from the version year.
 * Rollback and Uninstall read those same keys back and delete the files. Install relies on the
 * AssemblyName context parameter to name both the .Addin file and the dll.
 */
#region


using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Microsoft.Win32;


#endregion


namespace CustomAction
{
	/// <summary>
	/// RunInstaller(true) lets installer tooling such as a setup project's custom actions discover
	/// and run this class.
	/// </summary>
	[RunInstaller(true)]
	public class WiseTesterInstaller : Installer
	{
        /// <summary>
        /// Bound to the "def" prefix below; the XPath queries only match elements of the .Addin
        /// file that are in this namespace.
        /// </summary>
        private const string extNamespace = "http://schemas.microsoft.com/AutomationExtensibility";
		private System.ComponentModel.IContainer components;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
            components = new System.ComponentModel.Container();
		}

		public WiseTesterInstaller() {
			InitializeComponent();
		}


        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // Each version is checked on its own, so both files may be written, or neither.
            if (IsVSVersionInstalled(VSVersion.VS2005))
            {
                CreateAddinXmlFileInVSAddinsFolder(VSVersion.VS2005, stateSaver);
            }

            if (IsVSVersionInstalled(VSVersion.VS2008))
            {
                CreateAddinXmlFileInVSAddinsFolder(VSVersion.VS2008, stateSaver);
            }
        }


        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);

            // Rollback and Uninstall share the same cleanup, driven only by the keys Install
            // saved.
            DeleteAddinXmlFile(savedState);
        }


        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            DeleteAddinXmlFile(savedState);
        }

        
        #region private methods


        // VS versions this custom action currently supports
        private enum VSVersion
        {
            VS2005,
            VS2008,
        }

        
        


        private bool IsVSVersionInstalled(VSVersion vsVersion)
        {
            string vsVersionString = GetVSVersionString(vsVersion);

            // For example, VS2008 gives HKLM\SOFTWARE\Microsoft\VisualStudio\9.0.
            string parentKeyName = string.Format("SOFTWARE\\Microsoft\\VisualStudio\\{0}", vsVersionString);
            RegistryKey lm = Registry.LocalMachine;

            // OpenSubKey returns null when the key is absent, and using tolerates a null key.
            using (RegistryKey parentKey = lm.OpenSubKey(parentKeyName))
            {
                // key exists if installed
                return parentKey != null;
            }
        }


        private string GetVSVersionString(VSVersion vsVersion)
        {
            switch (vsVersion)
            {
                case VSVersion.VS2005:
                    return "8.0";

                case VSVersion.VS2008:
                    return "9.0";

                default:
                    // Only reached for a value cast from an integer outside the enum's two
                    // members.
                    throw new Exception("Illegal enum value.");
            }
        }


        private string GetVSVersionYear(VSVersion vsVersion)
        {
            switch (vsVersion)
            {
                case VSVersion.VS2005:
                    return "2005";

                case VSVersion.VS2008:
                    return "2008";

                default:
                    throw new Exception("Illegal enum value.");
            }
        }


        private void CreateAddinXmlFileInVSAddinsFolder(
            VSVersion vsVersion, 
            IDictionary stateSaver)
        {
            // our install folder
            //
            string installFolder = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);

            // If the parameter is missing, the indexer yields null and the names below become just
            // ".Addin" and ".dll".
            string assemblyName = Context.Parameters["AssemblyName"];
            string addinXmlFileName = assemblyName + ".Addin";
            string dllFileName = assemblyName + ".dll";

            string addinXmlFilePathInInstallFolder = Path.Combine(
                installFolder, addinXmlFileName);

            string dllPathInInstallFolder = Path.Combine(
                installFolder, dllFileName);


            // user's VS addins folder
            //
            string myDocumentsFolder = Environment.GetFolderPath(
                Environment.SpecialFolder.Personal);

            string vsVersionYear = GetVSVersionYear(vsVersion);
            string userAddinsFolderPart = string.Format(
                "Visual Studio {0}\\Addins", vsVersionYear);

            // For example, VS2005 gives Documents\Visual Studio 2005\Addins.
            string userAddinsFolder = Path.Combine(myDocumentsFolder,
                userAddinsFolderPart);

            string addinXmlFilePathInUserFolder =
                Path.Combine(userAddinsFolder, addinXmlFileName);


            // If the user addins folder doesn't exist, create it.
            //
            if (Directory.Exists(userAddinsFolder) == false)
            {
                Directory.CreateDirectory(userAddinsFolder);
            }


            // Copy the addin xml file to the user's addins folder
            //
            File.Copy(addinXmlFilePathInInstallFolder, 
                addinXmlFilePathInUserFolder, 
                true);


            // Save addin xml file path in state saver so we can
            // remove it when the product gets uninstalled
            //
            string stateSaverKey = string.Format("VS{0}AddinXmlFilePath", vsVersionYear);
            // The key, e.g. "VS2008AddinXmlFilePath", must match the literal keys
            // DeleteAddinXmlFile reads. The copy above overwrites an existing file of the same
            // name.
            stateSaver.Add(stateSaverKey, addinXmlFilePathInUserFolder);


            // Only the copy in the user folder is edited; the file in the install folder stays as
            // shipped.
            XmlDocument xnAddin = new XmlDocument();
            xnAddin.Load(addinXmlFilePathInUserFolder);

            XmlNamespaceManager xnmAddin = new XmlNamespaceManager(xnAddin.NameTable);
            xnmAddin.AddNamespace("def", extNamespace);


            // update the xml file

            XmlNode node;

            // Update host VS version number
            //
            node = xnAddin.SelectSingleNode("/def:Extensibility/def:HostApplication/def:Version",
                xnmAddin);

            string vsVersionString = GetVSVersionString(vsVersion);
            // If the element is not found, node is null and this assignment throws, which fails
            // Install and triggers Rollback.
            node.InnerText = vsVersionString;

            // Set addin dll path
            //
            node = xnAddin.SelectSingleNode("/def:Extensibility/def:Addin/def:Assembly",
                xnmAddin);

            // The add-in is loaded from the install folder, not from the addins folder.
            node.InnerText = dllPathInInstallFolder;

            // Set options page tool custom client path

            string pathToCustomOptionsPageClient = Path.Combine(installFolder,
                "GUIControls.dll");

            node = xnAddin.SelectSingleNode(
                "/def:Extensibility/def:ToolsOptionsPage/def:Category/def:SubCategory/def:Assembly",
			    xnmAddin);

            // The options page assembly is fixed to GUIControls.dll beside this installer,
            // whatever AssemblyName is.
            node.InnerText = pathToCustomOptionsPageClient;


            // Saving writes the edits back over the copied file.
            xnAddin.Save(addinXmlFilePathInUserFolder);

        }


        private void DeleteAddinXmlFile(IDictionary savedState)
        {
            // A failure is logged, not thrown, so that uninstall or rollback never fails over a
            // leftover file. Each file has its own try, so a failure on the 2005 file doesn't skip
            // the 2008 one.
            try
            {
                string strAddinXmlFilePath =
                    (string)savedState["VS2005AddinXmlFilePath"];

                // The key is absent, giving null, when that version was not installed or Install
                // failed before saving it.
                if (strAddinXmlFilePath != null)
                {
                    if (File.Exists(strAddinXmlFilePath))
                    {
                        File.Delete(strAddinXmlFilePath);
                    }
                }
            }
            catch (Exception e)
            {
                Context.LogMessage(e.Message);
            }

            try
            {
                string strAddinXmlFilePath =
                    (string)savedState["VS2008AddinXmlFilePath"];

                if (strAddinXmlFilePath != null)
                {
                    if (File.Exists(strAddinXmlFilePath))
                    {
                        File.Delete(strAddinXmlFilePath);
                    }
                }
            }
            catch (Exception e)
            {
                Context.LogMessage(e.Message);
            }
        }


        #endregion private methods
    }
}
