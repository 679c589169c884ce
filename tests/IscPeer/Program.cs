using System;
using System.Collections.Generic;
using System.Threading;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Configuration;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.JoyRemoter;

namespace IscPeer
{
    /// <summary>
    /// An ISC process for the tests and the README: IscPeer role[,role...] [settings folder]
    /// (default: its own folder). It prints what happens, one line each, and runs until killed.
    /// Roles: publish, subscribe (the Shape messages of shapes.isc on subject ShapeNews, partitions
    /// red (odd) and blue (even)),
    /// execute (Resize: a Shape in, a Point out; the shape "boom" gets an exception), query
    /// (FindShape: x shapes, then the ending y: 0 end, 1 end with a shape, 2 discard and end,
    /// 3 failed end), silent (a publisher on Silent that leaves probes unanswered),
    /// observe (an observed set of Shapes on subject Shapes, one more shape each step, paused
    /// from the 10th to the 12th), share (a shared set of Shapes on subject SharedShapes with
    /// relevance "b", setting the shape "contested" every 10 ms, weight 1, 2, ...), receive (a set
    /// of Shapes that takes remote commands on subject RemoteShapes; it prints its changes),
    /// joy:port1:port2 (a JoyRemoter: the observed set Joy, published on 127.0.0.1:port1 and
    /// aligned through 127.0.0.1:port2, one joystick message "JoyButton3Pressed$n" each step).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length > 1)
                Settings.Directory = args[1];
            ISCContext.Initialize();
            var shape = ISCContext.Repository.GetMessageType("Lanrilin.Tests.Isc.Shape");
            var point = ISCContext.Repository.GetMessageType("Lanrilin.Tests.Isc.Point");
            var shapes = new CollectionDefinition((ServiceMessagesetType)ISCContext.Repository.GetServiceType("Lanrilin.Tests.Isc.Shapes"));
            Publisher<Message> publisher = null;
            ObservedSet<Message> observed = null;
            ObservedSet<JoyMessage> joy = null;
            foreach (var role in args[0].Split(','))
            {
                switch (role)
                {
                    case "publish":
                        publisher = new Publisher<Message>("Tests", "ShapeNews", new[] { "red", "blue" });
                        Watch("ShapeNews", publisher.Control, true);
                        publisher.Start();
                        break;
                    case "subscribe":
                        var subscriber = new Subscriber<Message>("Tests", "ShapeNews", null, new Message(shape), null, null);
                        subscriber.Message += (s, e) => Print("received {0} ({1})", e.Data["name"].GetString(), e.DataPartition);
                        subscriber.Connected += (s, e) => Print("connected");
                        subscriber.Disconnected += (s, e) => Print("disconnected");
                        subscriber.Connect();
                        break;
                    case "execute":
                        var executor = new Executor<Message, Message>("Tests", "Resize", new Message(shape));
                        Watch("Resize", executor.Control, true);
                        executor.RequestReceived += (s, e) =>
                        {
                            var name = e.Data.RequestReceived["name"].GetString();
                            if (name == "boom")
                                e.Data.Reply(new RemoteException(new Exception("cannot resize " + name)));
                            else
                                e.Data.Reply(Point(point, name.Length, 2 * name.Length));
                        };
                        executor.Start();
                        break;
                    case "query":
                        var service = new QueryService<PointQuery, Message>("Tests", "FindShape");
                        Watch("FindShape", service.Control, true);
                        service.QueryReceived += (s, e) => Answer(e.Data, shape);
                        service.Start();
                        break;
                    case "observe":
                        observed = new ObservedSet<Message>(shapes, "Tests", "Shapes", null, ServiceBehavior.Exclusive, "memory", null, true, (EndpointAddress[])null);
                        observed.Start();
                        break;
                    case "share":
                        var shared = new SharedObservedSet<Message>(shapes, "Tests", "SharedShapes", null, "memory", null, true, (EndpointAddress[])null);
                        shared.Start("b");
                        new Thread(() =>
                        {
                            for (var w = 1; ; w++, Thread.Sleep(10))
                            {
                                var contested = Shape(shape, "contested");
                                contested["weight"].SetNullableDouble(w);
                                shared.Set(contested);
                            }
                        }) { IsBackground = true }.Start();
                        break;
                    case "receive":
                        var owned = new RemotableSet<Message>(shapes, "memory", "Shapes.owned", true, null, null);
                        owned.CollectionChanged += (s, e) => Print("{0} {1}", e.Operation, (e.NewItem ?? e.OldItem)["name"].GetString());
                        owned.ActivateReceiver("Tests", "RemoteShapes", null);
                        break;
                    case string joyRole when joyRole.StartsWith("joy:"):
                        var ports = joyRole.Split(':');
                        joy = new Joy.Observed("Tests", JoyAligned.Subject, null, ServiceBehavior.Exclusive, "memory", null, true, new Dictionary<ServiceInterface, EndpointAddress[]>
                        {
                            { ServiceInterface.Publish, new[] { new EndpointAddress("tcp", "127.0.0.1:" + ports[1]) } },
                            { ServiceInterface.Query, new[] { new EndpointAddress("tcp", "127.0.0.1:" + ports[2]) } },
                        }, null, null);
                        joy.Start();
                        break;
                    case "silent":
                        var silent = new Publisher<Message>("Tests", "Silent");
                        Watch("Silent", silent.Control, false);
                        silent.Start();
                        break;
                }
            }
            Print("ready");
            for (var n = 1; ; n++)
            {
                Thread.Sleep(500);
                if (observed != null)
                    Observe(observed, Shape(shape, "shape " + n), n);
                if (joy != null)
                    joy.Add(new JoyMessage { Data = "JoyButton3Pressed$" + n, Timestamp = DateTime.UtcNow });
                if (publisher == null)
                    continue;
                publisher.Send(n % 2 == 1 ? "red" : "blue", Shape(shape, "shape " + n));
                Print("sent shape {0}", n);
            }
        }

        /// <summary>
        /// Shapes 10 and 11 are set while the observed set is paused: its subscribers are
        /// disconnected and get them when they align again.
        /// </summary>
        private static void Observe(ObservedSet<Message> observed, Message shape, int n)
        {
            if (n == 10)
                observed.Pause();
            if (n == 12)
                observed.Start();
            observed.Set(shape);
            Print("set {0}", shape["name"].GetString());
        }

        /// <summary>
        /// The query's input: a Point of shapes.isc (a query type is made with new()).
        /// </summary>
        public class PointQuery : Message, ICloneable
        {
            public PointQuery()
                : base(ISCContext.Repository.GetMessageType("Lanrilin.Tests.Isc.Point"))
            {
            }

            public new object Clone()
            {
                var query = new PointQuery();
                query.FromMessage(this);
                return query;
            }
        }

        public static Message Shape(Lanrilin.Framework.ISC.Data.Types.MessageType type, string name)
        {
            var shape = new Message(type);
            shape["name"].SetString(name);
            return shape;
        }

        public static Message Point(Lanrilin.Framework.ISC.Data.Types.MessageType type, int x, int y)
        {
            var point = new Message(type);
            point["x"].SetInt(x);
            point["y"].SetInt(y);
            return point;
        }

        private static void Answer(QueryService<PointQuery, Message>.Query query, Lanrilin.Framework.ISC.Data.Types.MessageType shape)
        {
            var count = query.RequestedQuery["x"].GetInt();
            for (var i = 0; i < count; i++)
                query.SendItem(Shape(shape, "shape " + i));
            switch (query.RequestedQuery["y"].GetInt())
            {
                case 0:
                    query.SendEnd();
                    break;
                case 1:
                    query.SendEnd(Shape(shape, "last"));
                    break;
                case 2:
                    query.SendDiscard();
                    query.SendEnd();
                    break;
                default:
                    query.SendFailedEnd();
                    break;
            }
        }

        /// <summary>
        /// Prints the control events of a service; with answer, probes get a workload of 7.
        /// </summary>
        private static void Watch(string name, ControlledService control, bool answer)
        {
            control.Activating += (s, e) => Print("{0} activating", name);
            control.Activated += (s, e) => Print("{0} activated", name);
            control.Deactivating += (s, e) => Print("{0} deactivating", name);
            control.Deactivated += (s, e) => Print("{0} deactivated", name);
            control.Shutdown += (s, e) => Print("{0} shutdown", name);
            control.Probed += (s, e) =>
            {
                if (answer)
                    e.Source.SendCommand(new ProbeRsp(e.Data, new ServiceRuntimeInformation { Workload = 7 }).ToControlMessage());
                Print("{0} probed", name);
            };
        }

        private static void Print(string format, params object[] args)
        {
            Console.WriteLine(format, args);
            Console.Out.Flush();
        }
    }
}
