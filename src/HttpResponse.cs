/*
 * Holds one HTTP response (status line, headers, body and connection flags) as an object that .NET
 * Remoting can pass by reference across application domains. Outside code reads it through
 * IHttpResponse, and only code in the same assembly can change the values, because every setter
 * except ContentEncoding is internal. A new instance starts as 200 "OK", HTTP/1.1, keep-alive,
 * UTF-8 and an empty header list. InitializeLifetimeService sets how long the remote proxy stays
 * alive between calls.
 */
#region

using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;
using System.Text;
using BelvoVik.Tac.ClientServices.Shared;

#endregion

namespace BelvoVik.Tac.ClientServices.Core
{
    public class HttpResponse : MarshalByRefObject, IHttpResponse, ICustomInvoke
    {
        /// <summary>
        /// Created once and returned as-is by Headers, so callers add and remove entries on this
        /// same list. There is no setter that can replace it.
        /// </summary>
        private readonly IList<IHttpHeader> _httpHeaders = new List<IHttpHeader>();
        private Encoding _contentEncoding = Encoding.UTF8;
        private bool _keepAlive = true;
        private int _statusCode = 200;
        private string _statusMessage = "OK";
        /// <summary>
        /// Shared by every instance. This is harmless because System.Version is immutable.
        /// </summary>
        private static readonly Version DefaultVersion = new Version(1, 1);
        private Version _version = DefaultVersion;

        /// <summary>
        /// Sets the remoting lease so the object survives 10 minutes without calls, each call
        /// extends the remaining lease to at least 2 seconds, and sponsors get 2 minutes to answer
        /// before the object is released.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            ILease lease = (ILease)(base.InitializeLifetimeService());
            // Lease properties can only be changed while the lease is in the Initial state, so
            // later calls return the lease unchanged.
            if (lease != null && lease.CurrentState == LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.FromMinutes(10.0);
                lease.SponsorshipTimeout = TimeSpan.FromMinutes(2.0);
                lease.RenewOnCallTime = TimeSpan.FromSeconds(2.0);
            }
            return lease;
        }


        #region Displayed Properties

        /// <summary>
        /// The contentEncoding of the response
        /// </summary>
        public Encoding ContentEncoding
        {
            get { return _contentEncoding; }
            set { _contentEncoding = value; }
        }

        #endregion

        #region IHttpResponse Members

        public bool Abort { get; internal set; }

        /// <summary>
        /// The HTTP version used by the response.
        /// </summary>
        public Version Version
        {
            get { return _version; }
            internal set { _version = value; }
        }

        /// <summary>
        /// gets or sets http StatusCode
        /// </summary>
        public int StatusCode
        {
            get { return _statusCode; }
            internal set { _statusCode = value; }
        }

        /// <summary>
        /// gets or sets http StatusMessage
        /// </summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
            internal set { _statusMessage = value; }
        }

        /// <summary>
        /// http headers
        /// </summary>
        public IList<IHttpHeader> Headers
        {
            get { return _httpHeaders; }
        }

        /// <summary>
        /// gets or sets http KeepAlive
        /// </summary>
        public bool KeepAlive
        {
            get { return _keepAlive; }
            internal set { _keepAlive = value; }
        }

        /// <summary>
        /// Body, ContentLength, HasMoreBodyData and IsChunkedResponse are set separately by the
        /// assembly's code. Nothing in this class derives one from another.
        /// </summary>
        public byte[] Body { get; internal set; }
        public long ContentLength { get; internal set; }
        public bool HasMoreBodyData { get; internal set; }

        public bool IsChunkedResponse { get; internal set; }

        #endregion

        #region ICustomInvoke Members

        public object CustomInvoke(string invocationName, object[] parameters)
        {
            return null;
        }

        #endregion
    }
}
