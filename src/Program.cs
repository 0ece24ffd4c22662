using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

class Program
{
	private static bool m_bRadegastMode = false;
	#region CleanPaymentString
	/// <summary>
	/// Cleans up the payment string to remove unneeded data
	/// </summary>
	/// <param name="Payment"></param>
	/// <returns></returns>
	static string CleanPaymentString(string Payment)
	{
		Payment = Payment.Replace("Second Life: secondlife:///app/agent/", "");
		Payment = Payment.Replace("/inspect", "");
		// A single pass, so a run of four spaces ends as two.
		Payment = Payment.Replace("  ", " ");
		Payment = Payment.Trim();
		if (m_bRadegastMode == false)
		{
			//  Remove everything from the last colon on for FS (:xxx)
			Payment = Payment.Substring(0, Payment.LastIndexOf(":"));
		}
		return Payment;
	}
	#endregion
	static void Main()
	{
		//	Get the path to the local chat.txt file
		string sChatFilePath = ConfigurationManager.AppSettings["ChatFilePath"];
		//	paymentlog.txt in the application folder
		string sPaymentLog = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "paymentlog.txt");
		//	Default some variables
		string sPaySyncUrl = "";
		string sLastPayment = "";


		//  Show an error if chat.txt can't be found.
		if (System.IO.File.Exists(sChatFilePath) == false)
		{
			Console.WriteLine("Unable to find " + sChatFilePath);
			Console.WriteLine("Press any key to exit");
			Console.ReadLine();
			return;
		}
		//	Check if chat.txt is radegast (has the most unique identifier)
		m_bRadegastMode = sChatFilePath.IndexOf("Radegast") != -1;

		//	Append a timestamp to the payment log
		System.IO.File.AppendAllText(sPaymentLog, System.DateTime.Now.ToString() + System.Environment.NewLine);
		//	Show a banner
		Console.Clear();
		Console.WriteLine("PayScan processing chat.txt");
		Console.WriteLine(new string('*', "PayScan processing chat.txt".Length));
		//	Get the last url
		sPaySyncUrl = GetLastUrl(sChatFilePath);
		//	Get last payment
		sLastPayment = GetLastPayment(sChatFilePath);

		//	Show that the syncurl was detected
		Console.WriteLine("URL set to " + sPaySyncUrl);

		//	Start endless loop
		while (true)
		{
			//	Get last SLURL
			string sTempSLUrl = GetLastUrl(sChatFilePath);
			//  Update SLurl
			if (sTempSLUrl != sPaySyncUrl)
			{
				sPaySyncUrl = sTempSLUrl;
				//	Report the url update
				Console.WriteLine("URL updated to " + sTempSLUrl);
			}
			string sTempPayment = GetLastPayment(sChatFilePath);
			//  Process check for new payment
			if (sTempPayment != sLastPayment)
			{
				// The raw line is stored before cleaning so the next poll compares raw text with
				// raw text; storing the cleaned text would make every poll look like a new
				// payment.
				sLastPayment = sTempPayment;
				sTempPayment = CleanPaymentString(sTempPayment);
				Console.WriteLine("*****************");
				Console.WriteLine("Payment detected: " + sTempPayment);
				Console.WriteLine("*****************");
				//  Send results to web, and mark the payment in the log when that fails
				try
				{
					// Wait() wraps any failure in an AggregateException, so the real cause is read
					// from InnerException.
					SendPaymentAsync(sTempPayment, sPaySyncUrl).Wait();
				}
				catch (AggregateException oError)
				{
					Console.WriteLine("Payment not sent: " + oError.InnerException.Message);
					// The marker is added after the send attempt, so it only ever reaches the log,
					// never the server.
					sTempPayment += " (not sent)";
				}
				//	Save payment to log
				System.IO.File.AppendAllText(sPaymentLog, sTempPayment + System.Environment.NewLine);
			}
			//	Pause for a second to lower overall CPU usage
			System.Threading.Thread.Sleep(1000);
		}
	}
	#region GetLastUrl
	/// <summary>
	/// Gets the last URL
	/// </summary>
	/// <param name="FilePath"></param>
	/// <returns></returns>
	static string GetLastUrl(string FilePath)
	{
		//	Read each line of chat.txt
		string[] sChatLines = System.IO.File.ReadAllLines(FilePath, Encoding.UTF8);
		//	Scan backwards for the payment syncurl
		for (int i = sChatLines.Length - 1; i >= 0; i--)
		{
			// If the regex fails on this line, scanning goes on to older lines.
			if (sChatLines[i].Contains("<SVLURL|"))
			{
				// The group stops at the next '|', so "<SVLURL|abc|def" yields "abc".
				Match oResults = new Regex("<SVLURL\\|([^|]+)").Match(sChatLines[i]);
				if (oResults.Success) return oResults.Groups[1].Value;
			}
		}
		return "";
	}
	#endregion
	#region GetLastPayment
	/// <summary>
	/// Gets the last payment from chat.txt
	/// </summary>
	/// <param name="FilePath"></param>
	/// <returns></returns>
	static string GetLastPayment(string FilePath)
	{
		//	Read each line of chat.txt
		string[] sChatLines = System.IO.File.ReadAllLines(FilePath, Encoding.UTF8);
		//	Scan backwards for "Payment"
		for (int i = sChatLines.Length - 1; i >= 0; i--)
		{
			if (sChatLines[i].Contains(" paid you L"))
			{
				// Returns the whole newest matching line, uncleaned.
				return sChatLines[i];
			}
		}
		return "";
	}
	#endregion
	#region SendPaymentAsync
	/// <summary>
	/// Posts the payment to the given URL.
	/// </summary>
	/// <param name="Payment"></param>
	/// <param name="Url"></param>
	/// <returns></returns>
	static async Task SendPaymentAsync(string Payment, string Url)
	{
		using (var oClient = new HttpClient())
		{
			oClient.DefaultRequestHeaders.Add("Accept", "*/*");
			oClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
			oClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate, br");
			oClient.DefaultRequestHeaders.Add("Connection", "keep-alive");

			var response = await oClient.PostAsync(Url, new StringContent(Payment, Encoding.UTF8, "application/x-www-form-urlencoded"));
			response.EnsureSuccessStatusCode();
		}
	}
	#endregion
}
