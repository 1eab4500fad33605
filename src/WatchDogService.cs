/*
 * Windows service shell that forwards the start and stop callbacks to one SystemControl instance,
 * which does all of the monitoring.
 */
using System.ComponentModel;
using System.ServiceProcess;
using CommonLib.Control;

namespace WatchDogService
{
    public class WatchDogService : ServiceBase
    {

        private IContainer components;

        /// <summary>
        /// Built when the service object is constructed, so SystemControl's constructor, with its
        /// pipe, checker and event hooks, runs before OnStart.
        /// </summary>
        SystemControl m_SysCtrl = new SystemControl();

        public WatchDogService()
        {
            InitializeComponent();
        }


        protected override void OnStart(string[] args)
        {
			// OnStart returns once StartService has armed the timers; the monitoring itself runs
			// on timer callbacks.
			m_SysCtrl.StartService();
        }

        protected override void OnStop()
        {
            m_SysCtrl.StopService();
        }

        void OnStartCallback(object obj)
        {
            m_SysCtrl.StartService();
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the same service name the installer registers, allows stopping, disallows pause,
        /// and lets the base class write start and stop events to the event log.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            CanStop = true;
            CanPauseAndContinue = false;
            AutoLog = true;
            ServiceName = "Recording Server Watchdog";

        }
    }
}
