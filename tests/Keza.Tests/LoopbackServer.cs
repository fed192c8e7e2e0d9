/*
 * Runs a small HTTP server on the loopback address for tests. The constructor picks a port, starts
 * an HttpListener and launches the accept loop. Each request is answered from an in-memory map of
 * paths to bytes, after an optional delay. Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Keza.Tests
{
	/// <summary>
	/// A test's own HTTP server on 127.0.0.1: serves the given paths, 404 for the rest, each answer
	/// after the given delay.
	/// </summary>
	public sealed class LoopbackServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly Dictionary<string, byte[]> files;
		private readonly TimeSpan delay;

		public string BaseUrl { get; }

		public LoopbackServer(Dictionary<string, byte[]> files, TimeSpan delay = default)
		{
			this.files = files;
			this.delay = delay;
			// Binding a TcpListener to port 0 makes the OS pick a free port. That port is read,
			// released, and then used for the HttpListener prefix.
			var socket = new TcpListener(IPAddress.Loopback, 0);
			socket.Start();
			int port = ((IPEndPoint)socket.LocalEndpoint).Port;
			socket.Stop();
			BaseUrl = $"http://127.0.0.1:{port}/";
			listener.Prefixes.Add(BaseUrl);
			listener.Start();
			Task.Run(Serve);
		}

		private async Task Serve()
		{
			while (listener.IsListening)
			{
				try
				{
					var context = await listener.GetContextAsync();
					// Responding in a continuation lets the loop accept the next request while
					// earlier ones wait out their delay.
					_ = Task.Delay(delay).ContinueWith(_ => Respond(context));
				}
				catch (Exception)
				{
					// GetContextAsync throws once the listener is closed, and that ends the loop.
					return;
				}
			}
		}

		private void Respond(HttpListenerContext context)
		{
			// Keys are paths without the leading slash, such as "a.png" for /a.png.
			string path = context.Request.Url.AbsolutePath.TrimStart('/');
			if (files.TryGetValue(path, out byte[] body))
			{
				context.Response.ContentType = path.EndsWith(".png") ? "image/png" : "application/octet-stream";
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body);
			}
			else
			{
				context.Response.StatusCode = 404;
			}
			context.Response.Close();
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
