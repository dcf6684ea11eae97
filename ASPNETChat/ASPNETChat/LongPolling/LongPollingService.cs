using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;

namespace ASPNETChat.LongPolling
{
    /// <summary>
    /// Singleton thread running in background and tickling async requests
    /// </summary>
    internal class LongPollingService
    {  
        private static LongPollingService _singleton;
        private static object _creationLock = new object();

        private Thread _backgroundThread;
        private List<AsyncRequest> _requests;
        private ReaderWriterLockSlim _requestsLock;

        private LongPollingService()
        {
            _requests = new List<AsyncRequest>();
            _requestsLock = new ReaderWriterLockSlim();
            // A background thread does not keep the process alive, so the loop ends with the
            // AppDomain and needs no stop signal.
            _backgroundThread = new Thread(MainLoop);
            _backgroundThread.IsBackground = true;
            _backgroundThread.Start();
        }

        private void MainLoop()
        {
            while (true)
            {
                // Iterates a snapshot because AddRequest can add to the list from request threads
                // while this loop runs; the snapshot is taken under the lock.
                AsyncRequest[] snapshot;
                try
                {
                    _requestsLock.EnterReadLock();
                    snapshot = _requests.ToArray();
                }
                finally
                {
                    _requestsLock.ExitReadLock();
                }
                foreach (AsyncRequest request in snapshot)
                {
                    // ProcessRequest returning true means the request is finished and is dropped;
                    // false keeps it for the next pass. One that throws is dropped as well, so the
                    // loop goes on serving the others.
                    bool finished;
                    try
                    {
                        finished = request.ProcessRequest();
                    }
                    catch (Exception)
                    {
                        finished = true;
                    }
                    if (finished)
                    {
                        try
                        {
                            _requestsLock.EnterWriteLock();
                            _requests.Remove(request);
                        }
                        finally
                        {
                            _requestsLock.ExitWriteLock();
                        }
                    }
                }
                // Each pending request is checked about twice a second, so delivery can lag by up
                // to half a second.
                Thread.Sleep(500);
            }
        }

        public void AddRequest(AsyncRequest request)
        {
            try
            {
                _requestsLock.EnterWriteLock();
                _requests.Add(request);
            }
            finally
            {
                _requestsLock.ExitWriteLock();
            }
        }

        public static LongPollingService Singleton
        {
            get
            {
                // The lock makes sure only one instance, and so only one polling thread, is ever
                // created.
                lock(_creationLock)
                {
                    if (_singleton == null)
                    {
                        _singleton = new LongPollingService();   
                    }
                }
                
                return _singleton;
            }
        }
    }
}
