using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Control
{
  /// <summary>
  /// Contains data (command and eventual content) for communication between controlled services.
  /// </summary>
  public class ControlCommand: ISerializable, ICloneable
  {
    /// <summary>
    /// Operation performed or requested on the service
    /// </summary>
    public ControlCommandOperations Operation;

    /// <summary>
    /// If the operation is probe request, this can contain the information about the client.
    /// </summary>
    public byte[] Content;

    internal ControlCommand()
    { }

    public ControlCommand(byte[] data)
    {
      Deserialize(data);
    }

    public static ControlCommand FromSerial(byte[] data)
    {
      ControlCommand res = new ControlCommand();
      res.Deserialize(data);
      return res;
    }

    public ControlCommand(ControlCommandOperations operation, byte[] content)
    {
      Operation = operation;
      // Copies content so later changes to the caller's array do not affect the command; a null
      // content throws.
      Content = new byte[content.Length];
      Array.Copy(content, 0, Content, 0, content.Length);
    }

    #region ISerializable Members

    /// <summary>
    /// The first int is the operation and everything after it is Content, so a command has no
    /// length field or trailer.
    /// </summary>
    public virtual void Deserialize(byte[] stream)
    {
      int pos = 0;
      Operation = (ControlCommandOperations)ISC.Core.ISCContext.Serializer.DeserializeInt(stream, ref pos);
      Content = ISC.Core.ISCContext.Serializer.Slice(stream, pos);
    }

    public virtual byte[] Serialize()
    {
      var ser = new List<byte>();
      ser.AddRange(ISCContext.Serializer.Serialize((int)Operation));
      // Content must not be null here, or AddRange throws.
      ser.AddRange(Content);
      return ser.ToArray();
    }

    /// <summary>
    /// Deep copy, through the constructor that copies content.
    /// </summary>
    public object Clone()
    {
      return new ControlCommand(Operation, Content);
    }
    #endregion
  }
}
