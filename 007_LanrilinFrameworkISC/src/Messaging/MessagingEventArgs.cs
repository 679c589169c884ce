/*
 * Event-argument carriers that pair a payload with a length, which defaults to zero. The
 * cancelable variant adds CancelEventArgs's Cancel flag, which a handler can set.
 */
using System;
using System.ComponentModel;

namespace Lanrilin.Framework.ISC.Messaging {
    public class MessagingEventArgs<T> : EventArgs {
        public T Data { get; set; }
        public int Length { get; set; }

        public MessagingEventArgs(T data, int length = 0) {
            Data = data;
            Length = length;
        }
    }

    public class CancelMessagingEventArgs<T> : CancelEventArgs {
        public T Data { get; set; }
        public int Length { get; set; }

        public CancelMessagingEventArgs(T data, int length = 0) {
            Data = data;
            Length = length;
        }
    }
}
