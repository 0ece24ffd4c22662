//	Stand-in for the in-world Second Life object that says its URL in chat and receives
//	PayScan's POST: prints each POSTed body and answers 200. Start: dotnet run stubs/Receiver.cs
using System;
using System.IO;
using System.Net;

HttpListener oListener = new HttpListener();
oListener.Prefixes.Add("http://127.0.0.1:8080/");
oListener.Start();
Console.WriteLine("Receiver listening on http://127.0.0.1:8080/");
while (true)
{
	HttpListenerContext oContext = oListener.GetContext();
	using (StreamReader oReader = new StreamReader(oContext.Request.InputStream))
	{
		Console.WriteLine("Received: " + oReader.ReadToEnd());
	}
	oContext.Response.StatusCode = 200;
	oContext.Response.Close();
}
