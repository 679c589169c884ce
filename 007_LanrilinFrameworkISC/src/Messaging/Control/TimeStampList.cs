/*
 * Keeps an ordered list of named time stamps and can write it to bytes and read it back. AddStamp
 * appends the current UTC time in DateTime.ToBinary form. The serialized layout is an int count
 * followed by an ID string and a long for each stamp. StampMap gives a dictionary view of the
 * stamps, cached and rebuilt lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Control
{
  /// <summary>
  /// List of time stamps and ids. It can be Serialized, Deserialized
  /// </summary>
  public class TimeStampList:ISerializable, ICloneable
  {
    /// <summary>
    /// Initializes a new instance
    /// </summary>
    public TimeStampList()
    { }

    public void AddStamp(string id)
    {
      // Stamps keep their call order, and an ID may appear more than once.
      stamps.Add(new TimeStampItem()
                      {
                        ID = id,
                        TimeStamp = DateTime.UtcNow.ToBinary()
                      });
    }


    #region ISerializable Members

    public void Deserialize(byte[] stream)
    {
      int Pos = 0;
      // The existing list is replaced rather than appended to.
      stamps = new List<TimeStampItem>();
      // The reading order (count, then ID and long for each stamp) must match Serialize exactly.
      int nStamps = ISCContext.Serializer.DeserializeInt(stream, ref Pos);
      for (int i = 0; i < nStamps; i++)
      {
        var id = ISCContext.Serializer.DeserializeString(stream, ref Pos);
        var timestamp = ISCContext.Serializer.DeserializeLong(stream, ref Pos);
        stamps.Add(new TimeStampItem()
                        {
                          ID = id,
                          TimeStamp = timestamp
                        });

      }
    }

    public byte[] Serialize()
    {
      var ret = new List<byte>();
      ret.AddRange(ISC.Core.ISCContext.Serializer.Serialize(stamps.Count));
      for (int i = 0; i < stamps.Count; i++)
      {
        ret.AddRange(Core.ISCContext.Serializer.Serialize(stamps[i].ID));
        ret.AddRange(Core.ISCContext.Serializer.Serialize(stamps[i].TimeStamp));
      }
      return ret.ToArray();
    }

    public object Clone()
    {
      // MemberwiseClone shares the same stamps list, so calling AddStamp on the clone also changes
      // the original.
      return this.MemberwiseClone();
    }

    public override string ToString()
    {
      var sb = new StringBuilder();
      sb.Append('{');
      for( int i = 0; i < stamps.Count; i++)
      {
        if (i > 0) sb.Append(',');
        // The output looks like {0->[Received-12:03:04:005],1->[...]}, with the times shown in
        // UTC.
        sb.Append(i);
        sb.Append("->[");
        sb.Append(stamps[i].ToString());
        sb.Append(']');
      }
      sb.Append('}');
      return sb.ToString();
    }

    #endregion

    protected List<TimeStampItem> stamps = new List<TimeStampItem>();

    /// <summary>
    /// Cached result for StampMap; it stays null until the first read.
    /// </summary>
    private Dictionary<string, long> dict;
    /// <summary>
    /// Returns the map of the time stamp as Dctionary of ID and TimeStamp
    /// </summary>
    public Dictionary<string, long> StampMap
    {
      get
      {
        // The map is rebuilt when its key count differs from the stamp count. With duplicate IDs
        // there are fewer keys than stamps, so it is rebuilt on every read, and the last stamp for
        // an ID wins.
        if (dict == null || dict.Keys.Count != stamps.Count)
        {
          lock (this)
          {
            dict = new Dictionary<string, long>();
            foreach (var s in stamps)
              dict[s.ID] = s.TimeStamp;
          }
        }
        return dict;
      }
    }
  } 
}
