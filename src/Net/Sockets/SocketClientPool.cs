/*
 * Keeps SocketClients by ID in an OrderedDictionary with case-insensitive keys. Every member
 * except Count locks on the pool object. GetSocketClients also removes clients whose socket Close
 * has nulled, so closed clients stay stored until it runs or they are removed.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Collections.Specialized;
namespace Talravan.Net.Sockets
{
    /// <summary>
    /// SocketClient池
    /// </summary>
    public class SocketClientPool
    {
        private OrderedDictionary _Pool = null;
        /// <summary>
        /// 池中SocketClient的数量
        /// </summary>
        public int Count
        {
            get {

                return _Pool.Count;
            
            }
        }
        public SocketClient this[string ID]
        {
            get
            {
                lock (this)
                {
                    // The comparer already ignores case, so ToLower does not change which entry
                    // matches. A missing ID yields null.
                    return (SocketClient)_Pool[ID.ToLower()];
                }
            }
        }
        public SocketClientPool()
        {
            _Pool = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Null clients and clients without a socket are ignored. Adding an ID that is already
        /// present makes OrderedDictionary.Add throw ArgumentException.
        /// </summary>
        public void Add(SocketClient Client)
        {
            if (Client == null)
            {
                return;
            }
            if (Client.socket == null)
            {
                return;
            }
            lock (this)
            {
                _Pool.Add(Client.ID,Client);
            }
        }
        /// <summary>
        /// Returns a new list, so later changes to the pool do not alter a list already returned.
        /// </summary>
        public IList<SocketClient> GetSocketClients()
        {
            lock (this)
            {
                IList<SocketClient> clients = new List<SocketClient>();
                //调用RemoveAt(j)时，后面的元素都会向前移动；
                //比如第二个被删除了，第三个将变成第二个，
                //这里i就不会对原来删除的第三个进行校验了,因此这里i=i-1
                for (int i = 0; i < _Pool.Count; i++)
                {
                   
                    if (_Pool[i] != null)
                    {
                        if (((SocketClient)_Pool[i]).socket == null)
                        {
                             _Pool.RemoveAt(i);
                            i--;
                        }
                        else
                        {
                            clients.Add((SocketClient)_Pool[i]);
                        }
                    }
                }
                return clients;
            }
        }
        public void Remove(SocketClient Client)
        {
            lock (this)
            {
                // Removing an ID that is not present does nothing.
                _Pool.Remove(Client.ID);
            }
        }
        public void Remove(string ClientID)
        {
            lock (this)
            {
                _Pool.Remove(ClientID);
            }
        }
        public void Clear()
        {
            lock (this)
            {
                _Pool.Clear();
            }
        }

    }
}
