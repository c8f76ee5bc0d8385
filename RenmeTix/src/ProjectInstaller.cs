/*
 * Installer that InstallUtil finds through RunInstaller(true) and uses to register the service
 * under the NetworkService account. The service names are set three times, in order: fixed values
 * in InitializeComponent, then the values from Settings in the constructor, then the required
 * serviceName, displayName and description command-line parameters in Install and Uninstall, which
 * win. If any parameter is missing, the usage line is printed and an InstallException stops the
 * operation.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Collections;
using ZalveRel.FUNC;
using RenmeTix.Properties;

namespace RenmeTix
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
            serviceInstaller1.ServiceName = Settings.Default.Service_Name;
            serviceInstaller1.DisplayName = Settings.Default.Service_Display_Name;
            serviceInstaller1.Description = Settings.Default.Service_Description;
        }

        /// <summary>
        /// Printed to the console before each missing-parameter exception.
        /// </summary>
        private readonly string s_usage = "InstallUtil.exe /i /serviceName=xxx /displayName=xxx /description=xxx \"TQDT_TT.MO_TK.exe\"";

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Sets the account to NetworkService and adds both installers to Installers so the base
        /// Install and Uninstall process them.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.NetworkService;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            serviceInstaller1.Description = "Auto_Export_File";
            serviceInstaller1.DisplayName = "Auto_Export_File";
            serviceInstaller1.ServiceName = "Auto_Export_File";
            Installers.AddRange(new Installer[] {
            serviceProcessInstaller1,
            serviceInstaller1});
        }

        public override void Install(IDictionary stateSaver)
        {
            // InstallUtil turns /serviceName=Value into a Context parameter; the lookup ignores
            // case because the keys are held in a StringDictionary.
            if (Context.Parameters.ContainsKey("serviceName"))
            {
                serviceInstaller1.ServiceName = Context.Parameters["serviceName"];
            }
            else
            {
                Console.WriteLine(s_usage);
                throw new InstallException("Missing parameter 'serviceName'");
            }
            if (Context.Parameters.ContainsKey("displayName"))
            {
                serviceInstaller1.DisplayName = Context.Parameters["displayName"];
            }
            else
            {
                Console.WriteLine(s_usage);
                throw new InstallException("Missing parameter 'displayName'");
            }
            if (Context.Parameters.ContainsKey("description"))
            {
                serviceInstaller1.Description = Context.Parameters["description"];
            }
            else
            {
                Console.WriteLine(s_usage);
                throw new InstallException("Missing parameter 'description'");
            }
            // Reached only when all three parameters are present, so nothing is registered if any
            // one is missing.
            base.Install(stateSaver);
        }


        /// <summary>
        /// Uninstall requires the same three parameters; the serviceName given here decides which
        /// service is removed.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            if (Context.Parameters.ContainsKey("serviceName"))
            {
                serviceInstaller1.ServiceName = Context.Parameters["serviceName"];
            }
            else
            {
                Console.WriteLine(s_usage);
                throw new InstallException("Missing parameter 'serviceName'");
            }
            if (Context.Parameters.ContainsKey("displayName"))
            {
                serviceInstaller1.DisplayName = Context.Parameters["displayName"];
            }
            else
            {
                Console.WriteLine(s_usage);
                throw new InstallException("Missing parameter 'displayName'");
            }
            if (Context.Parameters.ContainsKey("description"))
            {
                serviceInstaller1.Description = Context.Parameters["description"];
            }
            else
            {
                Console.WriteLine(s_usage);
                throw new InstallException("Missing parameter 'description'");
            }
            base.Uninstall(savedState);
        }

        private IContainer components = null;

        #endregion
    }
}
