/*
 * Registers the program as a Windows service that runs under LocalSystem and starts automatically.
 * Before install and before uninstall, both handlers rename the service after the folder that
 * holds bin\TService.exe, and fall back to "TService" when no name can be derived. Because both
 * handlers derive the name the same way, uninstall targets the service that install created.
 * Problems go to the event log under the source "TService.Installer" and never stop the
 * installation.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.ServiceProcess;

namespace TSInstall
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
            // The description is set after InitializeComponent because serviceInstaller1 only
            // exists once that has run.
            serviceInstaller1.Description = "TerminalService für Zeiterfassung und Zutrittskontrolle";
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        public ServiceProcessInstaller serviceProcessInstaller1;
        ServiceInstaller serviceInstaller1;

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.DisplayName = "TService";
            this.serviceInstaller1.ServiceName = "TService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // 
            // ProjectInstaller
            //
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { serviceProcessInstaller1, serviceInstaller1});
            this.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.ProjectInstaller_BeforeInstall);
            this.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.ProjectInstaller_BeforeUninstall);
        }

        /// <summary>
        /// This runs before the child installers act, so the name set here is the one Windows
        /// registers; any failure leaves the default "TService".
        /// </summary>
        private void ProjectInstaller_BeforeInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            string stName = "TService";
            try
            {
                // Get the service name stored in the Context 
                stName = GetTServiceDirName();
            }
            catch (Exception exp)
            {
                // GetTServiceDirName catches its own exceptions, so this catch only logs and keeps
                // the default name.
                EventLog.WriteEntry("TService.Installer", exp.ToString(), EventLogEntryType.Error);
            }
            // Change Service.DisplayName  
            this.serviceInstaller1.DisplayName = stName;

            // Change Service.ServiceName  
            this.serviceInstaller1.ServiceName = stName;
        }

        /// <summary>
        /// This must produce the same name as the install handler, otherwise uninstall would look
        /// for a service that was never registered under that name.
        /// </summary>
        private void ProjectInstaller_BeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            string stName = "TService";
            try
            {
                // Get the service name stored in the Context 
                stName = GetTServiceDirName();
            }
            catch (Exception exp)
            {
                EventLog.WriteEntry("TService.Installer", exp.ToString(), EventLogEntryType.Error);
            }
            // Change Service.DisplayName  
            this.serviceInstaller1.DisplayName = stName;

            // Change Service.ServiceName  
            this.serviceInstaller1.ServiceName = stName;
        }
        private String GetTServiceDirName()
        {
            String retName = "TService";
            string sSource = "TService.Installer";

            try
            {
                // Get the service name stored in the Context 
                if (this.Context == null)
                {
                    EventLog.WriteEntry(sSource, "this.Context==null", EventLogEntryType.Error);
                    return retName;
                }
                string stName = this.Context.Parameters["AssemblyPath"];
                if (!(String.IsNullOrEmpty(stName)))
                {
                    // Example: "C:\Apps\TS1\bin\TService.exe" becomes "C:\Apps\TS1"; the match
                    // ignores case, and "." in the pattern matches any character.
                    stName = Regex.Replace(stName, @"\\bin\\TService.exe", "", RegexOptions.IgnoreCase);
                    // Takes the text after the last backslash, so "C:\Apps\TS1" gives "TS1"; with
                    // no backslash, LastIndexOf returns -1 and the whole string is kept.
                    string stShortName = stName.Substring(stName.LastIndexOf(@"\") + 1);
                    // A path ending in a backslash yields an empty name, which is rejected and
                    // logged so the default stays.
                    if (!(String.IsNullOrEmpty(stShortName) || stShortName.LastIndexOf(@"\") >= 0))
                    {
                        retName = stShortName;
                    }
                    else
                    {
                        EventLog.WriteEntry(sSource, "TService-Verzeichnisname nicht extrahiert:" + stShortName, EventLogEntryType.Error);
                    }
                }
                else
                {
                    EventLog.WriteEntry(sSource, "Context.Parameters[AssemblyPath] ist leer", EventLogEntryType.Error);
                }
            }
            catch (Exception exp)
            {
                EventLog.WriteEntry(sSource, exp.ToString(), EventLogEntryType.Error);
            }
            return retName;
        }
    }
}
