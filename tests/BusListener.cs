/*
 * The bus as the tests see it: an HTTP listener on a free loopback port that hands over each
 * violation posted to it, answering success.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

using JalnoNia._Bus.Model;

namespace JalnoNia.DeviceService.Tests
{
	internal sealed class BusListener : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		/// <summary>
		/// Kept across calls that time out, so no posted request is lost.
		/// </summary>
		private Task<HttpListenerContext> next;

		public BusListener()
		{
			using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndPoint).Port}/";
			listener.Prefixes.Add(Url);
		}

		public string Url { get; }

		public void Start() => listener.Start();

		/// <summary>
		/// The next violation posted within the wait, or null.
		/// </summary>
		public async Task<Violation> NextAsync(TimeSpan wait)
		{
			next ??= listener.GetContextAsync();
			if (await Task.WhenAny(next, Task.Delay(wait)) != next)
				return null;

			var context = await next;
			next = null;
			var violation = await JsonSerializer.DeserializeAsync<Violation>(context.Request.InputStream,
				JsonSerializerOptions.Web);
			context.Response.Close();
			return violation;
		}

		public void Dispose() => listener.Close();
	}
}
