/*
 * Stand-in for the bus, a server of the maker's that cannot be had here. Listens on the address
 * given on its command line, such as http://127.0.0.1:5080/, prints each violation report posted
 * to it on one line, and answers success.
 */
using System.Net;

internal class Program
{
	private static void Main(string[] args)
	{
		using var listener = new HttpListener();
		listener.Prefixes.Add(args[0]);
		listener.Start();
		Console.WriteLine($"Listening on {args[0]}");

		while (true)
		{
			var context = listener.GetContext();
			using (var reader = new StreamReader(context.Request.InputStream))
				Console.WriteLine(reader.ReadToEnd());
			context.Response.Close();
		}
	}
}
