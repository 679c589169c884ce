using System;
using System.Linq;
using System.Threading;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.ISC.Core.Host;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Control;

namespace ISC.Locator
{
    /// <summary>
    /// The locator of one node (a process): its registrations are shared with every node linked
    /// on the meeting address, and it watches its own services: each one's controller is probed
    /// every probe/interval ms, and a service that leaves more than probe/tolerance probes in a
    /// row unanswered is dropped (deregistered), as is one whose controller loses it.
    /// </summary>
    public class TcpLocator : Lanrilin.Framework.ISC.Messaging.Locator.Locator
    {
        private static int _instances;

        private readonly ImplicitDispatcher _dispatcher;
        private readonly Timer _watchdog;
        private readonly int _tolerance;

        public TcpLocator(GenericConfiguration configuration)
        {
            Node = string.Format("{0}/{1}/{2}", Hosting.NetworkNodeName, Hosting.ProcessID, Interlocked.Increment(ref _instances));
            _dispatcher = new ImplicitDispatcher("Locator/" + Node, 1);
            var map = new DistributedServiceMap(Node, new TcpMultiPointConnection(configuration, Node, _dispatcher));
            map.Changed += OnRegistrationUpdate;
            ServiceMap = map;
            map.Start();

            var interval = int.Parse(configuration.Get("probe/interval", "2000").Value);
            _tolerance = int.Parse(configuration.Get("probe/tolerance", "2").Value);
            _watchdog = new Timer(state => Probe(), null, interval, interval);
        }

        private void Probe()
        {
            Controller[] controllers;
            lock (Controllers)
                controllers = Controllers.ToArray();
            foreach (var controller in controllers)
            {
                try
                {
                    if (!controller.Probe(_tolerance))
                    {
                        _logger.WriteWarning("Service {0} does not answer probes: dropped", controller.Registration.Service.Subject);
                        Deregister(controller.Registration);
                    }
                }
                catch (Exception e)
                {
                    _logger.WriteWarning("Probing {0} failed: {1}", controller.Registration.Service.Subject, e.Message);
                }
            }
        }

        public override void Dispose(bool disposing)
        {
            if (disposing)
                _watchdog.Dispose();
            base.Dispose(disposing);
            if (disposing)
                _dispatcher.Dispose();
        }
    }
}
