/*
 * Gives a receiver class, passed in as its own type argument, shared Start and Stop logic that
 * wires its device's status event to Execute for the receiver's channel.
 */
using System.Threading.Tasks;

namespace Lanrilin.Magma.Common.Gpio.Receivers
{
    public abstract class BaseGpioReceiver<TDerived>
        where TDerived : BaseGpioReceiver<TDerived>, IGpioReceiver
    {
        private TDerived Self => (TDerived)this;

        public void Start()
        {
            var device = Self.GetDevice();
            if (device == null) return;

            // GetDevice runs on each Start and Stop, so it must return the same instance for the
            // unsubscribe to match; calling Start twice subscribes twice.
            device.OnGpioChannelStatusChanged += OnGpioStatusChangedEventHandler;
            device.Start();
        }

        public void Stop()
        {
            var device = Self.GetDevice();
            if (device == null) return;

            device.OnGpioChannelStatusChanged -= OnGpioStatusChangedEventHandler;
            device.Stop();
        }

        private void OnGpioStatusChangedEventHandler(object sender, GpioChannelStatusChangedEventArgs e)
        {
            if (Self.Channel == e.Channel)
            {
                // Execute runs on a task that is not awaited, so its exceptions stay in that task.
                var t = Task.Factory.StartNew(() =>
                {
                    Self.Execute(e.ChannelStatus);
                });
            }
        }
    }
}
