/*
 * Gives tests a real HTTP endpoint. The constructor reserves a port and starts listening, and each
 * ReceiveAsync call takes one request, reads its whole body and then answers it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
namespace FutureCap.Tests;

// One HttpListener on 127.0.0.1 at a free port, answering each request with the given status.
internal sealed class LocalServer : IDisposable
{
	private readonly HttpListener listener = new HttpListener();

	public string Url { get; }

	public LocalServer()
	{
		// Port 0 lets the OS pick a free port, which is released just before HttpListener binds to
		// it.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
		probe.Stop();
		listener.Prefixes.Add(Url);
		listener.Start();
	}

	public async Task<(HttpListenerRequest Request, byte[] Body)> ReceiveAsync(int status = 200)
	{
		HttpListenerContext context = await listener.GetContextAsync();
		MemoryStream body = new MemoryStream();
		await context.Request.InputStream.CopyToAsync(body);
		context.Response.StatusCode = status;
		context.Response.Close();
		return (context.Request, body.ToArray());
	}

	public void Dispose()
	{
		listener.Close();
	}
}
