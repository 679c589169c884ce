using System.Collections.Concurrent;
using System.Text;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint;
using Lanrilin.Framework.ISC.Core.Threading;
using Xunit;

namespace Lanrilin.Tests.Isc
{
    public class ConnectionFactoryTests : IscTest
    {

        [Fact]
        public void DirectServerAndClientExchangeFramesOnLoopback()
        {
            var serverGot = new BlockingCollection<string>();
            var clientGot = new BlockingCollection<string>();
            using (var context = new ImplicitDispatcher("Tcp", 2))
            {
                var server = ConnectionFactory.CreateServer("127.0.0.1:*", 5, context, ep => { }, ep => { },
                    (ep, data) => { serverGot.Add(Encoding.ASCII.GetString(data)); ep.Send(Encoding.ASCII.GetBytes("pong")); });
                var bound = server.Start();
                Assert.NotEqual(0, bound[0].Port);

                var client = ConnectionFactory.CreateClient("127.0.0.1:" + bound[0].Port, context,
                    ep => ep.Send(Encoding.ASCII.GetBytes("ping")), ep => { }, (ep, data) => clientGot.Add(Encoding.ASCII.GetString(data)));
                client.Start();
                try
                {
                    string text;
                    Assert.True(serverGot.TryTake(out text, 5000));
                    Assert.Equal("ping", text);
                    Assert.True(clientGot.TryTake(out text, 5000));
                    Assert.Equal("pong", text);
                }
                finally
                {
                    client.Close();
                    server.Close();
                }
            }
        }
    }
}
