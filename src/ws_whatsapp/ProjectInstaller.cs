/*
 * Installer found by install tools through RunInstaller(true). It adds the service installers
 * built in InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace ws_whatsapp
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
