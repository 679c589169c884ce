/*
 * Carries one application event to plugin handlers: its type and step, an optional subtype string,
 * the graphic server, bucket and graphic involved, two settable flags and a free-form property
 * bag. The two static factories fill in the event type from the kind of event and leave the other
 * fields to the caller. AddProperty returns the same instance, so properties can be chained onto a
 * factory call.
 */
using System;
using System.Collections.Generic;
using Lanrilin.Magma.Playout.Core.GraphicServers;

namespace Lanrilin.Magma.Playout.Core.Plugins {
    public class ApplicationEventArgs : EventArgs {
        public ApplicationEventType EventType { get; set; }
        public ApplicationEventStep EventStep { get; set; }
        public string EventSubType { get; set; }
        public GraphicServer GraphicServer { get; set; }

        /// <summary>
        /// Gets or sets the target bucket. Set it to null to not show the bucket.
        /// </summary>
        public Bucket Bucket { get; set; }

        /// <summary>
        /// Gets or sets the target graphic. Set it to null to not show the graphic.
        /// </summary>
        public Graphic Graphic { get; set; }
        public bool Handled { get; set; }
        public bool IgnoreDefault { get; set; }

        public Dictionary<string, object> Properties = new Dictionary<string, object>();

        public static ApplicationEventArgs FromGraphicServerCommand(GraphicServerCommand command, ApplicationEventStep step, GraphicServer server = null) {
            // EventSubType holds the command's ToString() text, so handlers match on that string
            // and not on the enum value.
            return new ApplicationEventArgs() { EventType = ApplicationEventType.GraphicServerCommand, EventStep = step, EventSubType = command.ToString(), GraphicServer = server };
        }

        public static ApplicationEventArgs FromGraphicServerOnAir(Graphic gfx, ApplicationEventStep step, GraphicServer server = null) {
            return new ApplicationEventArgs() { Graphic = gfx, EventType = ApplicationEventType.GraphicOnAir, EventStep = step, GraphicServer = server };
        }

        public ApplicationEventArgs AddProperty(string name, object value) {
            // Indexer assignment, so a duplicate name replaces the earlier value instead of
            // throwing.
            this.Properties[name] = value;
            return this;
        }

        public T GetProperty<T>(string name) {
            // Throws KeyNotFoundException when the name is absent and InvalidCastException when
            // the stored value is not a T.
            return (T)Properties[name];
        }
        public T GetPropertyOrDefault<T>(string name) {
            if (Properties.ContainsKey(name))
                return (T)Properties[name];
            // A missing name yields default(T), e.g. 0 for int or null for a reference type, but a
            // present value of the wrong type still fails the cast above.
            return default(T);
        }
    }
}
