/*
 * Runs a VPNMonitor as a Windows service. Main hands the service to the service control manager,
 * which calls OnStart to create and start the monitor and OnStop to stop it.
 */
using System.ServiceProcess;

namespace VPNMonitor
{
    /// <summary>
    /// Служба Windows, запускающая VPN monitor
    /// </summary>
    public class VPNMonitorService : ServiceBase
    {
        private VPNMonitor monitor;

        public VPNMonitorService()
        {
            ServiceName = "VPNMonitorService";
        }

        protected override void OnStart(string[] args)
        {
            monitor = new VPNMonitor();
            monitor.Start();
        }

        protected override void OnStop()
        {
            // The monitor is only created in OnStart, so this relies on OnStart having run first.
            monitor.Stop();
        }

        /// <summary>
        /// Точка входа: запуск службы
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new VPNMonitorService());
        }
    }
}
