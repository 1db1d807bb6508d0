/*
 * Process-wide registry of live SocketHandler objects keyed by connection id, used to find the
 * connection a reply belongs to. Handlers are added with RegisterSocketHandler and remove
 * themselves when closed; processing code sends replies by the connection id carried on the
 * TransactionContext. The single instance is built on first use and reads
 * ConfigurationAgentSettings.Instance then, so those settings must be loaded first.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;

namespace TALVITRO.ProcessorAgent.SocketListener.socket
{
    public class SocketPoolManager: IDisposable
    {
        private const int DEFAULT_POOL_SIZE = 1000;
        private Dictionary<int, SocketHandler> _items;
        private static ConfigurationSocketListener _configurationSocketServer;
        private static SocketPoolManager _instance = new SocketPoolManager();
        private static ILog log;

        private SocketPoolManager()
        {
            this._items = new Dictionary<int, SocketHandler>();
            _configurationSocketServer = ConfigurationAgentSettings.Instance.config.ConfigurationSocketListener;
        }

        public static void RegisterSocketHandler(SocketHandler h)
        {
            // Dictionary.Add throws ArgumentException if the id is already registered, so ids must
            // be unique among open connections.
            _instance._items.Add(h.SocketConnectionId, h);
        }

        public static void UnRegisterSocketHandler(SocketHandler h)
        {
            _instance._items.Remove(h.SocketConnectionId);
        }

        public static void SendResponseToClient(TransactionResult transactionResult, string ConnectionId)
        {
            // The id travels as a string on the context and must parse as an int, or int.Parse
            // throws.
            int connectionId = int.Parse(ConnectionId);
            SocketHandler h = null;
            if (_instance._items.ContainsKey(connectionId))
            {
                h = _instance._items[connectionId];
            }
            // A reply for an unknown, closed or disconnected connection is dropped without error.
            if (h == null || h.Socket == null || !h.Socket.Connected)
            {
                return;
            }

            // ConvertToResponse formats the reply, and HexEncoding.GetBytesToSend turns it into
            // the bytes sent.
            string szData = transactionResult.ConvertToResponse();

            byte[] bufferResp = CommonLibrary.Helpers.HexEncoding.GetBytesToSend(szData);

            // The send is asynchronous, and errors from EndSend are caught and discarded, so a
            // failed send is not reported.
            h.Socket.BeginSend(bufferResp, 0, bufferResp.Length, SocketFlags.None, (ar) =>
            {
                try
                {
                    h.Socket.EndSend(ar);
                }
                catch (Exception)
                {
                }
            }, null);
        }

        /// <summary>
        /// Sends a received frame back to the till when processing it failed outside
        /// ProcessValidMessage's own handling.
        /// </summary>
        public static void SendResponseToClient(int connectionId, string szData,byte[] messageInBytes)
        {
            SocketHandler h = null;
            if (_instance._items.ContainsKey(connectionId))
            {
                h = _instance._items[connectionId];
            }
            if (h == null || h.Socket == null || !h.Socket.Connected)
            {
                return;
            }

            byte[] bufferResp = _instance.GetBytesToSend(messageInBytes);

            h.Socket.BeginSend(bufferResp, 0, bufferResp.Length, SocketFlags.None, (ar) =>
            {
                try
                {
                    h.Socket.EndSend(ar);
                }
                catch (Exception)
                {
                }
            }, null);
        }

        /// <summary>
        /// With an end character, the header holds the data length plus one and 0x03 closes the
        /// frame; without one, it holds the data length. "ABCDE" with an end character gives 8
        /// bytes: 0x00 0x06, the five characters, then 0x03. Each character must fit in a byte, or
        /// Convert.ToByte throws.
        /// </summary>
        private byte[] GetBytesToSend(string szData)
        {
            int lenBd = szData.Length;
            byte[] bytes;
            short len;
            if (_configurationSocketServer.ExistsCharacterEndMessage)
            {
                bytes = new byte[lenBd + 3];
                len = Convert.ToInt16((lenBd + 1));
            }
            else
            {
                bytes = new byte[lenBd + 2];
                len = Convert.ToInt16(lenBd);
            }
            bytes[0] = Convert.ToByte(len / 256);
            bytes[1] = Convert.ToByte(len % 256);

            for (int i = 0; i < szData.Length; i++)
            {
                bytes[i + 2] = Convert.ToByte(szData[i]);
            }
            if (_configurationSocketServer.ExistsCharacterEndMessage)
            {
                bytes[bytes.Length - 1] = 3;
            }

            return bytes;
        }

        /// <summary>
        /// Wraps a message behind a 7-byte header made of a two-byte big-endian length and five
        /// fixed bytes; the length counts the whole output. A 10-byte message with an end character
        /// becomes 11 bytes, and the header says 18, the total sent.
        /// </summary>
        private byte[] GetBytesToSend(byte[] messageInBytes)
        {


            int lenBd = messageInBytes.Length + 7;
            byte[] bytes;
            short len;
            if (_configurationSocketServer.ExistsCharacterEndMessage)
            {
                bytes = new byte[messageInBytes.Length + 1];
                len = Convert.ToInt16((lenBd + 1));
            }
            else
            {
                bytes = new byte[messageInBytes.Length];
                len = Convert.ToInt16(lenBd);
            }


            byte[] HeadersMessage = new byte[7];
            HeadersMessage[0] = Convert.ToByte(len / 256);
            HeadersMessage[1] = Convert.ToByte(len % 256);
            HeadersMessage[2] = 0x3C;
            HeadersMessage[3] = 0x00;
            HeadersMessage[4] = 0x00;
            HeadersMessage[5] = 0x00;
            HeadersMessage[6] = 0x01;

            for (int i = 0; i < messageInBytes.Length; i++)
            {
                bytes[i] = messageInBytes[i];
            }
            if (_configurationSocketServer.ExistsCharacterEndMessage)
            {
                bytes[bytes.Length - 1] = 3;
            }
           
            bytes = HexEncoding.ConcatenateByteArrays(HeadersMessage, bytes);

            return bytes;
        }

        internal static SocketPoolManager GetInstance()
        {
            return _instance;
        }

        #region Disposable
        ~SocketPoolManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clears the registry and the shared settings; the static instance itself stays in place.
        /// </summary>
        protected virtual void Dispose(bool pDisposing)
        {
            if (pDisposing)
            {
                this._items.Clear();
                _configurationSocketServer = null;
            }
        }

        #endregion
    }
}
