using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

#region PayScanRun
/// <summary>
/// Runs PayScan.dll as its user does, in a fresh folder, on a chat.txt written there,
/// with an HttpListener in the in-world object's part. "{url}" in chat lines is the listener's URL.
/// </summary>
class PayScanRun : IDisposable
{
	public string m_sFolder = Path.Combine(Path.GetTempPath(), "PayScan" + Guid.NewGuid().ToString("N"));
	public string m_sChatFile;
	public string m_sUrl;
	public ConcurrentQueue<string> m_oPosts = new ConcurrentQueue<string>();
	public string m_sContentType;
	public Process m_oProcess;
	private StringBuilder m_oOutput = new StringBuilder();
	private HttpListener m_oListener = new HttpListener();

	public PayScanRun(string sChatFolder, string sChat)
	{
		Directory.CreateDirectory(Path.Combine(m_sFolder, sChatFolder));
		foreach (string sPattern in new[] { "PayScan.*", "System.*.dll" })
			foreach (string sFile in Directory.GetFiles(AppContext.BaseDirectory, sPattern))
				File.Copy(sFile, Path.Combine(m_sFolder, Path.GetFileName(sFile)));
		m_sChatFile = Path.Combine(m_sFolder, sChatFolder, "chat.txt");
		File.WriteAllText(Path.Combine(m_sFolder, "PayScan.dll.config"), "<configuration><appSettings><add key=\"ChatFilePath\" value=\"" + m_sChatFile + "\" /></appSettings></configuration>");
		//	Listen on a free port
		TcpListener oPort = new TcpListener(IPAddress.Loopback, 0);
		oPort.Start();
		m_sUrl = "http://127.0.0.1:" + ((IPEndPoint)oPort.LocalEndpoint).Port + "/";
		oPort.Stop();
		m_oListener.Prefixes.Add(m_sUrl);
		m_oListener.Start();
		new Thread(() =>
		{
			try
			{
				while (true)
				{
					HttpListenerContext oContext = m_oListener.GetContext();
					m_sContentType = oContext.Request.ContentType;
					m_oPosts.Enqueue(oContext.Request.Url.AbsolutePath + " " + new StreamReader(oContext.Request.InputStream).ReadToEnd());
					oContext.Response.Close();
				}
			}
			catch (Exception) { }
		}) { IsBackground = true }.Start();
		if (sChat != null) Append(sChat);
		m_oProcess = new Process { StartInfo = new ProcessStartInfo("dotnet", "PayScan.dll") { WorkingDirectory = m_sFolder, RedirectStandardOutput = true, RedirectStandardInput = true } };
		m_oProcess.OutputDataReceived += (oSender, oArgs) => { lock (m_oOutput) m_oOutput.AppendLine(oArgs.Data); };
		m_oProcess.Start();
		m_oProcess.BeginOutputReadLine();
	}

	public string Output { get { lock (m_oOutput) return m_oOutput.ToString(); } }

	public void Append(string sLines)
	{
		File.AppendAllText(m_sChatFile, sLines.Replace("{url}", m_sUrl) + "\n");
	}

	/// <summary>
	/// Polls until the condition holds, for at most 30 seconds
	/// </summary>
	public void WaitFor(Func<bool> oCondition, string sWhat)
	{
		for (int i = 0; i < 300 && !oCondition(); i++) Thread.Sleep(100);
		Assert.True(oCondition(), "Timed out waiting for " + sWhat + "; output:\n" + Output);
	}

	public void Dispose()
	{
		if (!m_oProcess.HasExited) m_oProcess.Kill(true);
		m_oProcess.WaitForExit();
		m_oListener.Close();
		Directory.Delete(m_sFolder, true);
	}
}
#endregion

public class PayScanTests
{
	#region FirestormRelay
	/// <summary>
	/// The old payment is skipped, a newer URL is taken up, and each new payment is cleaned, printed, posted to it and logged
	/// </summary>
	[Fact]
	public void FirestormRelay()
	{
		using (PayScanRun oRun = new PayScanRun("", "[11:59]  PaySync: <SVLURL|{url}old/|>\n[11:59]  Second Life: secondlife:///app/agent/u0/inspect paid you L$1: Old"))
		{
			oRun.WaitFor(() => oRun.Output.Contains("URL set to " + oRun.m_sUrl + "old/"), "URL set");
			oRun.Append("[12:00]  PaySync: <SVLURL|{url}new/|>");
			oRun.WaitFor(() => oRun.Output.Contains("URL updated to " + oRun.m_sUrl + "new/"), "URL updated");
			oRun.Append("[12:01]  Second Life: secondlife:///app/agent/u1/inspect paid you L$10: Hat");
			oRun.WaitFor(() => oRun.m_oPosts.Count == 1, "first post");
			oRun.Append("[12:02]  Second Life: secondlife:///app/agent/u2/inspect paid you L$20: Shoes");
			oRun.WaitFor(() => oRun.m_oPosts.Count == 2, "second post");
			Assert.Equal(new[] { "/new/ [12:01] u1 paid you L$10", "/new/ [12:02] u2 paid you L$20" }, oRun.m_oPosts.ToArray());
			Assert.StartsWith("application/x-www-form-urlencoded", oRun.m_sContentType);
			Assert.Contains("Payment detected: [12:01] u1 paid you L$10", oRun.Output);
			Assert.Contains("Payment detected: [12:02] u2 paid you L$20", oRun.Output);
			string sLog = Path.Combine(oRun.m_sFolder, "paymentlog.txt");
			oRun.WaitFor(() => File.ReadAllLines(sLog).Length == 3, "payment log");
			string[] sLogLines = File.ReadAllLines(sLog);
			Assert.True(DateTime.TryParse(sLogLines[0], out _), sLogLines[0]);
			Assert.Equal(new[] { "[12:01] u1 paid you L$10", "[12:02] u2 paid you L$20" }, sLogLines.Skip(1));
		}
	}
	#endregion
	#region RadegastLines
	/// <summary>
	/// A chat.txt under a Radegast folder keeps the part after the colon; a payment that can't be sent is marked in the log
	/// </summary>
	[Fact]
	public void RadegastLines()
	{
		using (PayScanRun oRun = new PayScanRun("Radegast", ""))
		{
			oRun.WaitFor(() => oRun.Output.Contains("URL set to"), "start");
			oRun.Append("[12:00] Some Resident paid you L$1: Early");
			oRun.WaitFor(() => oRun.Output.Contains("Payment not sent"), "failed post");
			oRun.Append("[12:00] PaySync: <SVLURL|{url}|>\n[12:01] Some Resident paid you L$5: Hat");
			oRun.WaitFor(() => oRun.m_oPosts.Count == 1, "post");
			Assert.Equal("/ [12:01] Some Resident paid you L$5: Hat", oRun.m_oPosts.Single());
			Assert.Equal("[12:00] Some Resident paid you L$1: Early (not sent)", File.ReadAllLines(Path.Combine(oRun.m_sFolder, "paymentlog.txt"))[1]);
		}
	}
	#endregion
	#region MissingChatFile
	/// <summary>
	/// A ChatFilePath that names no file is reported, and the program ends once input closes, logging nothing
	/// </summary>
	[Fact]
	public void MissingChatFile()
	{
		using (PayScanRun oRun = new PayScanRun("", null))
		{
			oRun.WaitFor(() => oRun.Output.Contains("Unable to find " + oRun.m_sChatFile + Environment.NewLine + "Press any key to exit"), "message");
			oRun.m_oProcess.StandardInput.Close();
			Assert.True(oRun.m_oProcess.WaitForExit(30000), "PayScan did not end");
			Assert.False(File.Exists(Path.Combine(oRun.m_sFolder, "paymentlog.txt")));
		}
	}
	#endregion
}
