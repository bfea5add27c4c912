namespace BelvoVik.Tac.ClientServices.Core.Gui
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using BelvoVik.Tac.ClientServices.Core.Utils;

	internal class GuiDataListener : IDisposable
	{
		/// <summary>
		/// A new 32-hex-digit GUID for each instance; EndGetContext compares it with the "key"
		/// query value, ignoring case.
		/// </summary>
		private readonly string _securityKey = Guid.NewGuid().ToString("N");
		private static readonly CommandMonitor Log = new CommandMonitor("EngineEventSource");
		/// <summary>
		/// Zero means no process filter; SetPidFilter sets it.
		/// </summary>
		private int _acceptPid;
		/// <summary>
		/// Zero until Dispose(bool) sets it to 1 atomically; EndGetContext reads it before waiting
		/// for another request.
		/// </summary>
		private int _disposedFlag;
		private bool _isSendingData;
		private HttpListener _lister;
		private int _localPort;

		public string SecurityKey
		{
			get { return _securityKey; }
		}

		public int Port
		{
			// Stays 0 until Start has opened the listener.
			get { return _localPort; }
		}

		public bool IsSendingData
		{
			get { return _isSendingData; }
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public event ClientDataReceived DataReceived;

		public void Start()
		{
			_lister = new HttpListener();

			// Try to find a free port
			while (true)
			{
				// Get a random port
				var portProbe = new TcpListener(IPAddress.Loopback, 0);
				// Binding to port 0 makes the OS pick a free loopback port; the probe stops at
				// once so HttpListener can take that port, and on failure the loop discards the
				// listener and tries a new port until one starts.
				portProbe.Start();
				var port = ((IPEndPoint)portProbe.LocalEndpoint).Port;
				portProbe.Stop();

				try
				{
					_lister.Prefixes.Add("http://127.0.0.1:" + port + "/");
					_lister.Start();
					_localPort = port;
				}
				catch
				{
					_lister.Close();
					_lister = new HttpListener();
					// Try other port
					continue;
				}

				break;
			}

			// Waits for the first request; each EndGetContext call starts the wait for the next
			// one in its finally block.
			_lister.BeginGetContext(EndGetContext, null);
		}

		private void EndGetContext(IAsyncResult ar)
		{
			_isSendingData = true;

			HttpListenerContext context = null;

			try
			{
				context = _lister.EndGetContext(ar);
				Log.Debug("GuiDataListener.EndGetContext(). New client: " + context.Request.RemoteEndPoint + ".");

				// The client's source port is mapped to its owning process; a different process ID
				// is aborted without a response.
				if (_acceptPid != 0)
				{
					var remotePid = WinSocket.MapLocalPortToProcessId(context.Request.RemoteEndPoint.Port);

					if (remotePid != _acceptPid)
					{
						Log.Debug("GuiDataListener.EndGetContext(). Remote PID doesn't match expected. Expected: " + _acceptPid + ". remotePid: " + remotePid + ".");
						context.Response.Abort();
						context.Response.Close();
						return;
					}
				}

				if (!StringComparer.OrdinalIgnoreCase.Equals(context.Request.HttpMethod, "POST"))
				{
					context.Response.Abort();
					context.Response.Close();
					return;
				}

				if (!StringComparer.OrdinalIgnoreCase.Equals(context.Request.QueryString["key"], _securityKey))
				{
					Log.Debug("GuiDataListener.EndGetContext(). Security key doesn't match.");
					context.Response.Abort();
					context.Response.Close();
					return;
				}

				var request = context.Request;

				// HttpListener reports -1 when no Content-Length is sent, so both that case and an
				// empty body go to the abort branch.
				if (request.ContentLength64 > 0)
				{
					byte[] respToClient = null;

					using (var requestBody = new MemoryStream())
					{
						int read;
						var buffer = new byte[8192];

						// Reads 8 KB blocks until the stream returns 0, collecting the whole body
						// before the handler runs.
						while ((read = request.InputStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							requestBody.Write(buffer, 0, read);
						}

						// Copying the event into a local keeps it from turning null between the
						// check and the call.
						var dataReceivedHandler = DataReceived;

						if (dataReceivedHandler != null)
						{
							respToClient = dataReceivedHandler(requestBody.ToArray());
						}
					}

					context.Response.SendChunked = false;
					context.Response.StatusCode = 200;
					context.Response.AddHeader("Server", string.Empty);
					context.Response.AddHeader("Date", string.Empty);
					// With no subscriber or a null result, the client still gets status 200 with
					// Content-Length 0.
					context.Response.ContentLength64 = respToClient != null ? respToClient.Length : 0;

					if (respToClient != null && respToClient.Length > 0)
					{
						context.Response.OutputStream.Write(respToClient, 0, respToClient.Length);
					}

					context.Response.Close();
				}
				else
				{
					context.Response.Abort();
					context.Response.Close();
				}
			}
			catch (Exception e)
			{
				Log.Debug("GuiDataListener.EndGetContext(). Error: " + e);

				if (context != null)
				{
					context.Response.Abort();
					context.Response.Close();
				}
			}
			finally
			{
				_isSendingData = false;

				// Wait for the next request, unless the listener was disposed.
				try
				{
					// A closed listener can throw here, and the empty catch ignores it so the
					// callback ends quietly.
					if (_disposedFlag == 0)
					{
						_lister.BeginGetContext(EndGetContext, null);
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Passing 0 turns the filter off.
		/// </summary>
		public void SetPidFilter(int acceptDataPid)
		{
			_acceptPid = acceptDataPid;
		}

		/// <summary>
		/// Gets the full request body and returns the bytes to send back, or null for an empty
		/// body.
		/// </summary>
		internal delegate byte[] ClientDataReceived(byte[] clientData);

		~GuiDataListener()
		{
			Dispose(false);
		}

		private void Dispose(bool disposing)
		{
			// CompareExchange lets only the first call, from Dispose or from the finalizer, run
			// Cleanup.
			if (Interlocked.CompareExchange(ref _disposedFlag, 1, 0) == 0)
			{
				Cleanup();
			}
		}

		private void Cleanup()
		{
			_lister.Stop();
			_lister.Close();
		}
	}
}
