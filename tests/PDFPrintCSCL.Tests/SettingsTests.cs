/*
 * Checks the values the program reads from its registry key. These are the user name and
 * openssl-encrypted password sent to the service, the processing timeout, the proxy, and the job
 * number carried from one run to the next. Two of the tests start a print server of their own with
 * other options and point ServiceURL at it.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PDFPrintCSCL.Properties;
using Xunit;

namespace PDFPrintCSCL.Tests
{
	public class SettingsTests : ExeTest
	{
		public SettingsTests(PrintServer server) : base(server)
		{
		}

		/// <summary>Encrypts as the README shows, with the passphrase that PdfPrintHelper uses.</summary>
		static string Encrypt(string password)
		{
			// With -a -A the output is a single base64 line, the form StringCipher.Decrypt reads
			// back.
			using (var openssl = Tools.Start("bash", $"-c \"printf %s {password} | openssl enc -aes-256-cbc -pbkdf2 -md sha1 -iter 10000 -a -A -pass pass:PASSPHRASE_PLACEHOLDER\""))
			{
				return openssl.StandardOutput.ReadToEnd().Trim();
			}
		}

		[Fact]
		public void SendsTheStoredUserAndEncryptedPasswordAndFailsOnAWrongOne()
		{
			string pdf = Pdf("a.pdf");
			using (var server = new PrintServer("--user clerk --password s3cret"))
			{
				SetValue("ServiceURL", server.Url);
				SetValue("user", "clerk");
				SetValue("password", Encrypt("s3cret"));
				Assert.Equal(0, Run("/src=" + pdf));
				Assert.Equal(new[] { "a.pdf" }, PrintedFiles(server));

				SetValue("password", Encrypt("wrong"));
				// The server rejects the wrong credentials with 401, and the run logs this as a
				// failed connection.
				Assert.Equal(255, Run("/src=" + pdf, "/log=" + LogFile));
				Assert.Contains($";ERROR;;{Resources.ConnectionFailed}. ", Log());
			}
		}

		[Fact]
		public void EndsAPrintSlowerThanTheProcessingTimeoutAsAnError()
		{
			string pdf = Pdf("a.pdf");
			using (var server = new PrintServer("--delay 5"))
			{
				SetValue("ServiceURL", server.Url);
				// A 1-second timeout against a 5-second print delay ends the job as an error and
				// leaves the input where it was.
				SetValue("ProcessingTimeout", 1);
				Assert.Equal(255, Run("/src=" + pdf, "/log=" + LogFile));
				Assert.Contains($";ERROR;;{Resources.TimeLimitExceeded};;{pdf};", Log());
				Assert.True(File.Exists(pdf));
			}
		}

		[Fact]
		public async Task AsksAnEnabledProxyToConnectToTheServiceHost()
		{
			var proxy = new TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			// The fake proxy accepts one connection and reports only its first request line.
			var request = Task.Run(() =>
			{
				using (var client = proxy.AcceptTcpClient())
				{
					return new StreamReader(client.GetStream()).ReadLine();
				}
			});
			// The host name never has to resolve, because HTTPS through a proxy opens with a
			// CONNECT request that names the host and port. No tunnel ever answers, so the run
			// ends with 255.
			SetValue("ServiceURL", "https://printserver.test:8007/PDFPrintServiceCSSOAP");
			SetValue("ProxyEnabled", "True");
			SetValue("ProxyAddress", "http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
			Assert.Equal(255, Run("/src=" + Pdf("a.pdf")));
			Assert.Equal("CONNECT printserver.test:8007 HTTP/1.1", await request);
			proxy.Stop();
		}

		[Fact]
		public void CarriesJobIdsOnFromOneRunToTheNext()
		{
			string pdf = Pdf("a.pdf");
			Assert.Equal(0, Run("/src=" + pdf, "/log=" + LogFile));
			Assert.Equal(0, Run("/src=" + pdf, "/log=" + LogFile));
			var ids = Regex.Matches(Log(), $@"#(\d+);EVENT;{Resources.eventPrinted};");
			Assert.Equal(2, ids.Count);
			// A higher number in the second run shows that the job counter is kept between
			// processes.
			Assert.True(int.Parse(ids[1].Groups[1].Value) > int.Parse(ids[0].Groups[1].Value));
		}
	}
}
