/*
 * Windows service that calls load on a WhatsApp sender and an AutoValidate instance from its
 * constructor. Polling therefore starts when the service object is built, before OnStart, which
 * only writes a start log. OnStop stops only the WhatsApp timer.
 */
using System;
using System.ServiceProcess;

namespace ws_salesmanager_outstanding
{
    public partial class Service1 : ServiceBase
    {
        Whatsapp_Nornevo whatsapp = new Whatsapp_Nornevo();
        AutoValidate autoValidate = new AutoValidate();
        DataLog dl = new DataLog();

        public Service1()
        {
            InitializeComponent();
            whatsapp.load();
            autoValidate.load();
        }

        protected override void OnStart(string[] args)
        {
            try
            {

                this.dl.strPrefix = "status";
                this.dl.GeneralLog("Application started" + DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                this.dl.strPrefix = "Error";
                this.dl.GeneralLog(ex.ToString() + DateTime.Now.ToString());
            }
        }

        protected override void OnStop()
        {
            whatsapp.stop_App();
        }
    }
}
