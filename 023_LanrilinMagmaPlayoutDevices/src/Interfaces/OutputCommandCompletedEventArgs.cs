/*
 * Event data for a finished output command, identified by its type, wire number and id.
 */
using System;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public class OutputCommandCompletedEventArgs : EventArgs
    {

        public OutputCommands CommandType { get; set; }

        public int Wire { get; set; }

        public int Id { get; set; }
    }
}
