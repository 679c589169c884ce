/*
 * Keeps one string-keyed dictionary per node. The local node's entries change through Set and
 * Unset and are broadcast over a MultiPointConnectionBase; other nodes' entries are filled from
 * their messages. Each change travels as an ActionMessage holding the protocol version, the action
 * as a short, the node, the key and the value. When a peer joins, the local entries are sent to
 * that peer alone as inserts. When a peer leaves, its dictionary is dropped and a Delete is raised
 * for each of its keys. Start must be called to hook the connection events and start the
 * connection. Most reads and writes lock combinedDict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
  /// <summary>
  /// Dictionary that takes input from multiple sources
  /// and keeps the values of each source separately
  /// </summary>
  /// <typeparam name="TValue"></typeparam>
  public class MultiSourceDictionary<TValue> : IDisposable where TValue : class, ISerializable, new()
  {

    /// <summary>
    /// Serialized Insert message for node "proto" with the key and value given to the constructor;
    /// it is built once, at construction.
    /// </summary>
    public byte[] protoSignature;

    public string[] Nodes
    {
      get
      {
        return combinedDict.Keys.ToArray();
      }
    }

    /// <summary>
    /// Maps a node name to that node's entries. The local node's entry is created by the
    /// constructor.
    /// </summary>
    private Dictionary<string, Dictionary<string, TValue>> combinedDict =
      new Dictionary<string, Dictionary<string, TValue>>();

    /// <summary>
    /// 0x100 is written into every outgoing ActionMessage; Deserialize overwrites protoVer with the
    /// sender's value.
    /// </summary>
    private static int protocolVersion = 0x100;

    internal class ActionMessage : ISerializable, ICloneable
    {
      internal ItemActionType actionType;
      internal string node;
      internal string k;
      internal TValue v;
      internal int protoVer = protocolVersion;

      internal ActionMessage() { }

      internal ActionMessage(ItemActionType actionType, string node, string k, TValue v)
      {
        this.actionType = actionType;
        this.node = node;
        this.k = k;
        this.v = v;
      }

      public void Deserialize(byte[] stream)
      {
        int pos = 0;
        protoVer = ISCContext.Serializer.DeserializeInt(stream, ref pos);
        // The field order here must mirror Serialize exactly, or every later field is misread.
        actionType = (ItemActionType)ISCContext.Serializer.DeserializeShort(stream, ref pos);
        node = ISCContext.Serializer.DeserializeString(stream, ref pos);
        k = ISCContext.Serializer.DeserializeString(stream, ref pos);
        // The value is read into a freshly constructed TValue, which is why TValue needs new().
        v = ISCContext.Serializer.Deserialize<TValue>(stream, new TValue(), ref pos);
      }

      public byte[] Serialize()
      {
        var ser = new List<byte>();
        ser.AddRange(ISCContext.Serializer.Serialize(protoVer));
        ser.AddRange(ISCContext.Serializer.Serialize((short)actionType));
        ser.AddRange(ISCContext.Serializer.Serialize(node));
        ser.AddRange(ISCContext.Serializer.Serialize(k));
        ser.AddRange(ISCContext.Serializer.Serialize<TValue>(v));
        return ser.ToArray();
      }

      public object Clone()
      {
        return this.MemberwiseClone();
      }
    }


    public enum ItemActionType
    {
      Insert = 0,
      Update = 1,
      Delete = 2
    }

    public delegate void ItemAction(ItemActionType actionType, string node, string k, TValue v);

    public enum NodeStatusChangeType
    {
      Join = 0,
      Leave = 1
    }

    public delegate void NodeStatusChange(NodeStatusChangeType statusChange, string node);

    public event ItemAction ItemActionEvent;

    public event NodeStatusChange NodeStatusChangeEvent;

    /// <summary>
    /// Nodes whose last message failed to deserialize. The error is logged once per node and the
    /// node stays listed until one of its messages reads successfully.
    /// </summary>
    private Dictionary<string, string> badPeers = new Dictionary<string, string>();

    private MultiPointConnectionBase mpc;
    private string mpcNodeName;

    public MultiSourceDictionary(string nodeName, string dictionaryName, string scope, string protoK, TValue protoV, MultiPointConnectionBase multiPointConnection)
    {
      logger = Logging.Logger.Get("ISC.MSD", this);
      mpcNodeName = nodeName;
      // Set and Unset do nothing once this local entry is gone, for example after Dispose clears
      // the map.
      combinedDict[mpcNodeName] = new Dictionary<string, TValue>();
      mpc = multiPointConnection;
      protoSignature = new ActionMessage(ItemActionType.Insert, "proto", protoK, protoV).Serialize();
    }

    private Logging.Logger logger;

    public void Start()
    {
      // connect to network
      logger.WriteDebug("Setting MPC events handlers");
      // Handlers are attached before mpc.Start so that joins and messages arriving during start-up
      // are not missed.
      mpc.joinEvent += onSourceJoin;
      mpc.leaveEvent += onSourceLeave;
      mpc.messageEvent += onSourceMessage;
      logger.WriteDebug("Starting MPC");
      mpc.Start();
      // discovery

      logger.WriteDebug("Setting Discovery events handlers");
      logger.WriteDebug("Starting Discovery");
      logger.WriteDebug("MSD started");
    }

    public void Set(string k, TValue v)
    {
      lock (combinedDict)
      {
        if (!combinedDict.ContainsKey(mpcNodeName))
          return;
        ItemActionType actionType;
        // A key already present locally is sent as Update, and a new key as Insert.
        if (combinedDict[mpcNodeName].ContainsKey(k))
          actionType = ItemActionType.Update;
        else
          actionType = ItemActionType.Insert;
        combinedDict[mpcNodeName][k] = v;

        // The broadcast happens inside the lock, so messages leave in the same order as the local
        // changes.
        broadcastAction(new ActionMessage(actionType, mpcNodeName, k, v));
      }
    }

    public void Unset(string k)
    {
      lock (combinedDict)
      {
        if (!combinedDict.ContainsKey(mpcNodeName))
          return;
        combinedDict[mpcNodeName].Remove(k);
        // Delete is broadcast even when the key was absent, with a default (null) value.
        broadcastAction(new ActionMessage(ItemActionType.Delete, mpcNodeName, k, default(TValue)));

      }
    }


    public TValue Get(string node, string k)
    {
      lock (combinedDict)
      {
        Dictionary<string, TValue> n;
        if (!combinedDict.TryGetValue(node, out n))
        {
          // An unknown node or key gives null rather than throwing.
          return default(TValue);
        }
        TValue res = default(TValue);
        if (!n.TryGetValue(k, out res))
        {
          return default(TValue);
        }
        return res;
      }
    }

    public Dictionary<string, TValue> Get(string k)
    {
      var ret = new Dictionary<string, TValue>();
      lock (combinedDict)
      {
        foreach (var nkey in combinedDict.Keys.ToArray())
        {
          TValue res = default(TValue);
          if (combinedDict[nkey].TryGetValue(k, out res))
            ret[nkey] = (TValue)res.Clone();
        }
      }
      return ret;
    }


    public Dictionary<string, TValue> GetNode(string node)
    {
      Dictionary<string, TValue> res;
      // Returns the live inner dictionary, not a copy, and reads it without taking the lock.
      if (!combinedDict.TryGetValue(node, out res))
        return new Dictionary<string, TValue>();
      return res;
    }

    // private methods
    private void broadcastAction(ActionMessage am)
    {
      var serms = am.Serialize();
      mpc.Send(serms, serms.Length);
    }


    private void sendAction(string node, ActionMessage am)
    {
      var serms = am.Serialize();
      mpc.SendTo(node, serms, serms.Length);
    }

    private void processAction(ActionMessage am)
    {
      lock (combinedDict)
      {
        // A message from an unknown node creates that node's entry and raises Join first.
        EnsureSource(am.node);
        if (am.actionType == ItemActionType.Delete)
          combinedDict[am.node].Remove(am.k);
        else
          combinedDict[am.node][am.k] = am.v;
      }
      // ItemActionEvent is raised after the lock is released, carrying the received action and
      // value.
      if (ItemActionEvent != null)
        ItemActionEvent(am.actionType, am.node, am.k, am.v);
    }

    private void EnsureSource(string node)
    {
      if (!combinedDict.ContainsKey(node))
      {
        combinedDict[node] = new Dictionary<string, TValue>();
        // Join is raised while the caller still holds the lock on combinedDict.
        notifyJoin(node);
      }
    }

    private void notifyJoin(string node)
    {
      if (NodeStatusChangeEvent != null)
        NodeStatusChangeEvent(NodeStatusChangeType.Join, node);
    }

    private void notifyLeave(string node)
    {
      if (NodeStatusChangeEvent != null)
        NodeStatusChangeEvent(NodeStatusChangeType.Leave, node);
    }
    private void onSourceMessage(string node, byte[] msg)
    {
      ActionMessage res = new ActionMessage();
      try
      {
        res.Deserialize(msg);
        logger.WriteDebug("Message from node:{0} subject:{1}", node, res.k);
      }
      catch (Exception e)
      {
        if (!badPeers.ContainsKey(node))
        {
          logger.WriteError("Exception {0} deserializing message from {1}. Could be a Locator version mismatch. It won't be signalled again", e, node);
          badPeers[node] = node;
        }
        else
        {
          logger.WriteDebug("Exception {0} deserializing message from {1} (already in bad peer list)", e.Message, node);
        }
        return;
      }
      badPeers.Remove(node);
      // A message whose node field differs from the connection's sender name is logged and
      // dropped, so a peer can only change its own entries.
      if (node != null && res.node != null && node != res.node)
      {
        logger.WriteError("message received by node:{0} signed as node:{1}", node==null?"null":node, res.node == null?"<null>" : res.node);
        return;
      }
      processAction(res);
    }

    private void onSourceJoin(string node)
    {
      logger.WriteDebug("Join node:{0}", node);
      lock (combinedDict)
      {
        EnsureSource(node);
        if (!combinedDict.ContainsKey(mpcNodeName))
          return;
        // Only the local node's entries are sent, and only to the joining node, as Insert actions.
        foreach (var k in combinedDict[mpcNodeName].Keys)
        {
          logger.WriteDebug("Dump local dictionary to:{0}, subject:{1}", node, k);
          sendAction(node, new ActionMessage(ItemActionType.Insert, mpcNodeName, k, combinedDict[mpcNodeName][k]));
        }
      }
    }

    private void onSourceLeave(string node)
    {
      if (combinedDict.ContainsKey(node))
      {
        logger.WriteDebug("Leave node:{0}", node);
        EnsureSource(node);
        notifyLeave(node);

        Dictionary<string, TValue> dict = null;
        lock (combinedDict)
        {
          // The node's dictionary is removed under the lock, and the Delete events are raised
          // afterwards using the values it held.
          dict = combinedDict[node];
          combinedDict.Remove(node);
        }
        if (ItemActionEvent != null && dict != null)
        {
          foreach (var k in dict.Keys)
            ItemActionEvent(ItemActionType.Delete, node, k, dict[k]);
        }
      }
    }

    #region Hidden members


    #region IDisposable Members


    /// <summary>
    /// Only the disposing path clears the map and disposes the connection; the finalizer path does
    /// nothing.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (combinedDict != null)
          combinedDict.Clear();

        if (mpc != null) mpc.Dispose();
        mpc = null;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~MultiSourceDictionary()
    {
      Dispose(false);
    }
    #endregion

    #endregion



  }
}
