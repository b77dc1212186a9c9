// Stand-in for Topshelf and Topshelf.Linux, which no registry here serves: only the members that
// Program.Main calls. HostFactory.Run does what Topshelf does when run from a console on Linux:
// it starts the service and stops it on SIGINT (Ctrl+C) or SIGTERM. The recovery, account and
// start-mode settings, and the description, are for the Windows service manager, which this
// machine has not: they are accepted and go unused.
using System;
using Mono.Unix;
using Mono.Unix.Native;

namespace Topshelf
{
    public static class HostFactory
    {
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            var signals = new[] {new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM)};
            host.Instance.Start(host.ServiceName);
            Console.WriteLine("The {0} service is now running, press Control+C to exit.", host.DisplayName);
            UnixSignal.WaitAny(signals);
            host.Instance.Stop();
        }
    }

    public class HostConfigurator
    {
        internal IService Instance { get; private set; }
        internal string ServiceName { get; private set; }
        internal string DisplayName { get; private set; }

        public void UseLinuxIfAvailable()
        {
        }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            Instance = service;
        }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            configure(new ServiceRecoveryConfigurator());
        }

        public void RunAsLocalSystem()
        {
        }

        public void StartAutomatically()
        {
        }

        public void SetDescription(string description)
        {
        }

        public void SetDisplayName(string displayName)
        {
            DisplayName = displayName;
        }

        public void SetServiceName(string serviceName)
        {
            ServiceName = serviceName;
        }
    }

    internal interface IService
    {
        void Start(string name);
        void Stop();
    }

    public class ServiceConfigurator<T> : IService where T : class
    {
        private Func<string, T> _factory;
        private Action<T> _start;
        private Action<T> _stop;
        private T _service;

        public void ConstructUsing(Func<string, T> factory)
        {
            _factory = factory;
        }

        public void WhenStarted(Action<T> start)
        {
            _start = start;
        }

        public void WhenStopped(Action<T> stop)
        {
            _stop = stop;
        }

        void IService.Start(string name)
        {
            _service = _factory(name);
            _start(_service);
        }

        void IService.Stop()
        {
            _stop(_service);
        }
    }

    public class ServiceRecoveryConfigurator
    {
        public void RestartService(int delayInMinutes)
        {
        }
    }
}
