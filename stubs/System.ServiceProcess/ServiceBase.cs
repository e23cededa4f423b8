// Stand-in Windows host: a plain System.ServiceProcess.ServiceBase. Run calls OnStart on each
// service, then waits until each is stopped (Stop(), Ctrl-C or process exit), calling OnStop once.
using System.ComponentModel;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : Component
    {
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private bool isStopped;

        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        /// <summary>Calls OnStop once and releases Run.</summary>
        public void Stop()
        {
            lock (stopped)
            {
                if (isStopped)
                    return;
                isStopped = true;
                OnStop();
                stopped.Set();
            }
        }

        public static void Run(ServiceBase service)
        {
            Run(new ServiceBase[] { service });
        }

        public static void Run(ServiceBase[] services)
        {
            ConsoleCancelEventHandler cancel = (sender, e) =>
            {
                e.Cancel = true;
                StopAll(services);
            };
            EventHandler exit = (sender, e) => StopAll(services);
            Console.CancelKeyPress += cancel;
            AppDomain.CurrentDomain.ProcessExit += exit;
            try
            {
                foreach (ServiceBase service in services)
                    service.OnStart(new string[0]);
                foreach (ServiceBase service in services)
                    service.stopped.WaitOne();
            }
            finally
            {
                Console.CancelKeyPress -= cancel;
                AppDomain.CurrentDomain.ProcessExit -= exit;
            }
        }

        private static void StopAll(ServiceBase[] services)
        {
            foreach (ServiceBase service in services)
                service.Stop();
        }
    }
}
