// Stand-in Windows host: a plain System.ServiceProcess.ServiceBase. Run calls OnStart on each
// service, then waits until each is stopped (Stop(), Ctrl-C, SIGTERM or process exit), calling
// OnStop once.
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
                WatchTerminate(services);
                foreach (ServiceBase service in services)
                    service.stopped.WaitOne();
            }
            finally
            {
                Console.CancelKeyPress -= cancel;
                AppDomain.CurrentDomain.ProcessExit -= exit;
            }
        }

        /// <summary>
        /// Mono does not raise ProcessExit on SIGTERM, so a background thread waits for it on
        /// Mono.Posix's UnixSignal (a WaitHandle, looked up at run time) and stops the services.
        /// </summary>
        private static void WatchTerminate(ServiceBase[] services)
        {
            Type signal = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            Type signum = Type.GetType("Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (signal == null || signum == null)
                return;
            WaitHandle terminate = (WaitHandle)Activator.CreateInstance(signal, Enum.Parse(signum, "SIGTERM"));
            Thread watcher = new Thread(() =>
            {
                terminate.WaitOne();
                StopAll(services);
            });
            watcher.IsBackground = true;
            watcher.Start();
        }

        private static void StopAll(ServiceBase[] services)
        {
            foreach (ServiceBase service in services)
                service.Stop();
        }
    }
}
