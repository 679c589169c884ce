using System;
using System.Text;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    /// <summary>
    /// Event payload carrying a received Msg together with the endpoint it arrived on.
    /// </summary>
    public class MessageReceivedEventArgs : ConnectedEndpointEventArgs
    {
        /// <summary>
        /// Messaggio
        /// </summary>
        public Msg Data { get; set; }

        /// <summary>
        /// Costruttore
        /// </summary>
        /// <param name="ep"></param>
        /// <param name="data"></param>
        public MessageReceivedEventArgs(IConnectedEndpoint ep, Msg data) : base(ep)
        {
            // Assigned again after the base constructor, which is passed the same endpoint.
            EndPoint = ep;
            this.Data = data;
        }
    }

    /// <summary>
    /// Descrive un messaggio che poÃ² assumere la forma di un flusso di dati 
    /// o di un messaggio di comando
    /// </summary>
    public class Msg : ICloneable
    {
        /// <summary>
        /// Tipologia di messaggio
        /// </summary>
        public MsgType _mType;

        /// <summary>
        /// Buffer di dati
        /// </summary>
        public byte[] _data;

        /// <summary>
        /// Offset nel buffer di dati
        /// </summary>
        public int _offset;

        /// <summary>
        /// Elementi nel buffer di dati
        /// </summary>
        public int _count;

        /// <summary>
        /// Used only by the factory and Clone, which fill every field themselves, so _data stays
        /// null here.
        /// </summary>
        private Msg()
        {
        }

        /// <summary>
        /// Costruisce un messaggio con una dimensione iniziale di allocazione
        /// </summary>
        /// <param name="presize">Dimensione iniziale di allocazione</param>
        public Msg(int presize)
        {
            // The buffer starts empty: _count is zero whatever presize is, so presize only
            // reserves capacity.
            _data = new byte[presize];
            _offset = _count = 0;
        }

        /// <summary>
        /// Assicura che il messaggio abbia una dimensione sufficiente per i dati in carico.
        /// </summary>
        public void _EnsureSize()
        {
            // Grows the buffer to hold exactly _count bytes, with no extra headroom.
            _EnsureSize(this._count);
        }

        /// <summary>
        /// Assicura che il messaggio abbia una dimensione minima.
        /// </summary>
        /// <param name="size">Dimensione minima in Byte</param>
        public void _EnsureSize(int size)
        {
            // The buffer only ever grows; asking for a smaller or equal size leaves it as it is.
            if (_data.Length < size)
            {
                try
                {
                    byte[] temp = new byte[size];
                    // All of the old buffer is copied, not just _count bytes, so nothing past
                    // _count is lost either.
                    System.Array.Copy(_data, 0, temp, 0, _data.Length);
                    _data = temp;
                }
                catch (OutOfMemoryException e)
                {
                    // The requested size is logged before the exception is rethrown to the caller.
                    Logging.Logger.Get("OutOfMemory").WriteError("OutOfMemory to allocate {0} bytes", size);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Crea da un array di byte, il messaggio
        /// </summary>
        /// <param name="mType">Tipo messaggio</param>
        /// <param name="data">Buffer di byte</param>
        /// <returns></returns>
        public static Msg FromArray(MsgType mType, byte[] data)
        {
            Msg msg = new Msg();
            msg._offset = 0;
            // The frame is a 1-byte type, then a 4-byte total length, then the payload. A 10-byte
            // payload gives _count = 15.
            msg._count = data.Length + 5;
            msg._data = new byte[msg._count];
            msg._mType = mType;
            // BitConverter.GetBytes has no byte overload, so the byte widens and the first array
            // element, the low byte in little-endian order, becomes the type byte.
            Array.Copy(BitConverter.GetBytes((byte)mType), msg._data, 1);
            // The length field holds the whole frame length, header included, in the machine's
            // byte order.
            Array.Copy(BitConverter.GetBytes(msg._count), 0, msg._data, 1, 4);
            Array.Copy(data, 0, msg._data, 5, data.Length);
            return msg;
        }

        /// <summary>
        /// Esegue una copia della parte dati del messaggio
        /// </summary>
        /// <returns>Ritorna una copia dei dati del messaggio</returns>
        public byte[] CloneData()
        {
            // Skips the 5-byte header. Reading always starts at index 5, so _offset is ignored.
            int dataSize = _count - 5;
            byte[] data = new byte[dataSize];
            // A message holding only its header gives an empty array, not null.
            if (dataSize > 0)
                System.Array.Copy(_data, 5, data, 0, dataSize);
            return data;
        }

        #region ICloneable Members

        /// <summary>
        /// Clona tutto il messaggio
        /// </summary>
        /// <returns></returns>
        object ICloneable.Clone()
        {
            Msg res = new Msg();
            res._offset = _offset;
            res._count = _count;
            res._mType = _mType;
            // The copy is sized to _count, so any spare capacity in the source is dropped and the
            // clone holds exactly the frame.
            res._data = new byte[_count];
            System.Array.Copy(_data, 0, res._data, 0, _count);
            return res;
        }

        #endregion
    }
}
