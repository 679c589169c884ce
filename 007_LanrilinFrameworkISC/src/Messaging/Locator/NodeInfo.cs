using System;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
  /// <summary>
  /// This class contains informations related to a node
  /// </summary>
  public abstract class NodeInfo : ISerializable, ICloneable
  {
    /// <summary>
    /// Name of the node this information describes.
    /// </summary>
    public abstract string Node { get; set; }
    public abstract string Group { get; set; }
    public abstract string[] Addresses { get; set; }

    public abstract void Deserialize(byte[] stream);
    public abstract byte[] Serialize();
    public abstract object Clone();
  }
}
