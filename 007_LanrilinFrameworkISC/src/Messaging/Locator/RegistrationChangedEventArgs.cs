/*
 * Event arguments carrying a RegistrationStatus and the registration it concerns. They serialize
 * as one status byte followed by the serialized registration. Clone copies the registration
 * through its own Clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
  /// <summary>
  /// Event Arguments for the events concerning the registration change.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class RegistrationChangedEventArgs<T>: EventArgs, ISerializable, ICloneable where T: class, ISerializable, new()
  {
    /// <summary>
    /// Status of the registration change
    /// </summary>
    public RegistrationStatus Status { get; set; }

    /// <summary>
    /// Registration which has changed
    /// </summary>
    public T Registration { get; set; }

    #region ISerializable Members

    public void Deserialize(byte[] stream)
    {
      int pos = 0;
      // Status is stored in a single byte, so its values must fit 0–255. The reading order mirrors
      // Serialize.
      this.Status = (RegistrationStatus)ISCContext.Serializer.DeserializeByte(stream, ref pos);
      Registration = ISCContext.Serializer.Deserialize<T>(stream, new T(), ref pos);
    }

    public byte[] Serialize()
    {
      var ser = new List<byte>();
      ser.AddRange(ISCContext.Serializer.Serialize((byte)Status));
      ser.AddRange(ISCContext.Serializer.Serialize(Registration));
      return ser.ToArray();
    }

    public object Clone()
    {
      var copy = new RegistrationChangedEventArgs<T>();
      copy.Status = this.Status;
      // A null registration stays null in the copy instead of causing a Clone call.
      if (Registration != null)
        copy.Registration = (T)Registration.Clone();
      return copy;
    }
    #endregion
  }
}
