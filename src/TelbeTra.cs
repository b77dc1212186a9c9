/*
 * Runs the program as a Topshelf Windows service that self-hosts Nancy on a fixed localhost port.
 * Main refuses to run without administrator rights. It then starts an hourly timer that ends the
 * process with exit code 1 and hands control to HostFactory.Run. The service recovery setting
 * restarts the service right after such a failed exit, and the service's start and stop calls go
 * to NancySelfHost.
 */
using System;
using Nancy;
using Nancy.Hosting.Self;
using Nancy.Responses.Negotiation;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Topshelf;
using Microsoft.Win32;
using System.Security.Principal;
using System.Timers;
using System.Net.Sockets;
using TelbeTra.Entity;
using TelbeTra.Entity.SysInfo;
using TelbeTra.Entity.Hardware;
using TelbeTra.Monitor;
using TelbeTra.Properties;
using Nancy.TinyIoc;
using Nancy.Bootstrapper;

namespace TelbeTra
{
    /***
     * Nancy Bootstrapper (https://github.com/NancyFx/Nancy/blob/master/src/Nancy/Bootstrapper/DefaultNancyBootstrapper.cs)
     */
    public class CustomBootstrapper : DefaultNancyBootstrapper
    {
        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            // Base startup runs first and error traces are turned on afterwards, so unhandled
            // route errors include their trace details in the error response.
            base.ApplicationStartup(container, pipelines);
            StaticConfiguration.DisableErrorTraces = false;
        }
    }

    internal class NancySelfHost
    {
        private NancyHost _nancyHost;

        public void Start()
        {
            // With RewriteLocalhost off, the listener keeps the literal localhost prefix instead
            // of being rewritten to a wildcard, so it only answers requests addressed to
            // localhost.
            _nancyHost = new NancyHost(new HostConfiguration { RewriteLocalhost = false }, new Uri("http://localhost:42001"));
            _nancyHost.Start();
        }

        public void Stop()
        {
            // Topshelf calls this on service stop; it needs Start to have created the host first.
            _nancyHost.Stop();
            Console.WriteLine("Stopped. Good bye!");
        }
    }

    internal static class Program
    {
        static System.Timers.Timer _timer;

        public static void Main()
        {
            // This check runs before anything else; a run without administrator rights throws, and
            // the service host is never set up.
            if (!(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)))
            {
                throw new SystemException("Needs to be started as Administrator");
            }

            /* restart timer */
            _timer = new System.Timers.Timer();
            // 3,600,000 ms is 60 × 60 × 1000. AutoReset would repeat the timer, but its first tick
            // already ends the process.
            _timer.Interval = 3600000; //1 hour
            _timer.AutoReset = true;
            _timer.Enabled = true;
            _timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);

            HostFactory.Run(x =>
                {
                    x.UseLinuxIfAvailable();

                    x.Service<NancySelfHost>(s =>
                    {
                        s.ConstructUsing(name => new NancySelfHost());
                        s.WhenStarted(tc => tc.Start());
                        s.WhenStopped(tc => tc.Stop());
                    });
                    x.EnableServiceRecovery(recoveryOption =>
                    {
                        // A delay of zero minutes restarts the service immediately after a
                        // failure.
                        recoveryOption.RestartService(0);
                    });
                    // The service runs under the LocalSystem account and starts with the machine.
                    x.RunAsLocalSystem();
                    x.StartAutomatically();

                    x.SetDescription("System Monitoring Service by WeldeNex");
                    x.SetDisplayName("WeldeNex Monitoring Service");
                    x.SetServiceName("WeldeNex Monitoring");
                });
        }

        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Exit code 1 ends the process as a failure rather than a clean stop, which lets the
            // recovery option above restart the service.
            System.Environment.Exit(1);
        }
    }
}
