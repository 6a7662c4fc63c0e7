// Stand-ins for the outside servers the alert actions talk to: SmtpSink stands for the mail server
// of the e-mail settings, HttpSink for the web endpoint a web-call action is pointed at. Both
// listen on 127.0.0.1 only, on a free port, and record what they receive.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
	/// <summary>
	/// A plain SMTP server (no TLS, no authentication) that keeps each message's raw text.
	/// </summary>
	public class SmtpSink : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

		public BlockingCollection<string> Messages { get; } = new BlockingCollection<string>();

		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

		public SmtpSink()
		{
			listener.Start();
			Task.Run(AcceptLoop);
		}

		private async Task AcceptLoop()
		{
			while (true)
			{
				TcpClient client;
				try { client = await listener.AcceptTcpClientAsync(); }
				catch (Exception) { return; }
				_ = Task.Run(() => Serve(client));
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (var stream = client.GetStream())
			using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
			using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
			{
				writer.WriteLine("220 localhost SMTP");
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string verb = line.Split(' ')[0].ToUpperInvariant();
					if (verb == "DATA")
					{
						writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
						var data = new StringBuilder();
						while ((line = reader.ReadLine()) != null && line != ".")
							data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
						Messages.Add(data.ToString());
						writer.WriteLine("250 OK");
					}
					else if (verb == "QUIT")
					{
						writer.WriteLine("221 Bye");
						return;
					}
					else
						writer.WriteLine("250 OK");
				}
			}
		}

		public void Dispose() => listener.Stop();
	}

	/// <summary>
	/// An HTTP/1.1 endpoint that answers 200 with "ok" and records each request; the first
	/// FailFirst requests get a broken answer, so the call fails as with a failing endpoint.
	/// </summary>
	public class HttpSink : IDisposable
	{
		public class Request
		{
			public string Method, Url, ContentType, Authorization, Body;
		}

		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

		public BlockingCollection<Request> Requests { get; } = new BlockingCollection<Request>();

		public int FailFirst { get; set; }

		public int Failed { get; private set; }

		public string Address => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";

		public HttpSink()
		{
			listener.Start();
			Task.Run(AcceptLoop);
		}

		private async Task AcceptLoop()
		{
			while (true)
			{
				TcpClient client;
				try { client = await listener.AcceptTcpClientAsync(); }
				catch (Exception) { return; }
				_ = Task.Run(() => Serve(client));
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (var stream = client.GetStream())
			{
				// The request line and headers are ASCII; the body is read by Content-Length.
				var head = new StringBuilder();
				while (!head.ToString().EndsWith("\r\n\r\n"))
				{
					int b = stream.ReadByte();
					if (b < 0) return;
					head.Append((char)b);
				}
				if (Failed < FailFirst)
				{
					Failed++;
					stream.Write(Encoding.ASCII.GetBytes("BROKEN\r\n\r\n"));
					return;
				}
				var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
				var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (var line in lines)
				{
					int colon = line.IndexOf(':');
					if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
				}
				var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
				for (int read = 0; read < body.Length;)
					read += stream.Read(body, read, body.Length - read);
				var requestLine = lines[0].Split(' ');
				headers.TryGetValue("Content-Type", out var contentType);
				headers.TryGetValue("Authorization", out var authorization);
				Requests.Add(new Request { Method = requestLine[0], Url = requestLine[1], ContentType = contentType, Authorization = authorization, Body = Encoding.UTF8.GetString(body) });
				byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
				stream.Write(answer, 0, answer.Length);
			}
		}

		public void Dispose() => listener.Stop();
	}
}
