using System;
using System.Linq;
using System.Text;

namespace Lanrilin.Framework.ISC.Messaging.Control
{
  /// <summary>
  /// Represent a composed time stamp
  /// </summary>
  public class TimeStampItem
  {
    /// <summary>
    /// String name of this time slot
    /// </summary>
    public string ID { get; set; }

    /// <summary>
    /// DateTime binary value (DateTime.ToBinary) relative to this slot
    /// </summary>
    public long TimeStamp { get; set; }

    public override string ToString()
    {
      // TimeStamp holds a DateTime.ToBinary value; this gives only the time of day, e.g.
      // "Received-09:05:03:042".
      var dt = DateTime.FromBinary(this.TimeStamp);
      var sb = new StringBuilder();
      sb.Append(this.ID);
      sb.Append("-");
      sb.AppendFormat("{0:d2}:{1:d2}:{2:d2}:{3:d3}", dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
      return sb.ToString();
    }
  }
}
