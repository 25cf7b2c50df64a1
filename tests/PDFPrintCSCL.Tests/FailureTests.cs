/*
 * Runs the built program against a dead or lost server and against bad input, and checks that it
 * exits with 255 and logs the matching ERROR record. The tests share the class fixture's print
 * server but point ServiceURL at another server, or at a closed port, where they need one that
 * fails.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PDFPrintCSCL.Properties;
using Xunit;

namespace PDFPrintCSCL.Tests
{
	public class FailureTests : ExeTest
	{
		public FailureTests(PrintServer server) : base(server)
		{
		}

		[Fact]
		public void StopsWhenNoServerAnswers()
		{
			// FreePort gives back a port it has just closed again, so nothing listens there and
			// the connection is refused.
			SetValue("ServiceURL", $"https://localhost:{PrintServer.FreePort()}/PDFPrintServiceCSSOAP");
			Assert.Equal(255, Run("/src=" + Pdf("a.pdf"), "/log=" + LogFile));
			Assert.Contains($";ERROR;;{Resources.ConnectionFailed}. ", Log());
			Assert.Contains($";{Resources.CLStopped};", Log());
		}

		[Fact]
		public async Task StopsTakingJobsWhenTheServerIsLostDuringARun()
		{
			string[] pdfs = Enumerable.Range(1, 12).Select(i => Pdf($"in/{i}.pdf")).ToArray();
			// Twelve files, one worker and a 3-second print delay keep most jobs waiting when the
			// server is killed. That is why fewer than half of them may show a failed connection.
			SetValue("MaxThreads", 1);
			using (var server = new PrintServer("--delay 3"))
			{
				SetValue("ServiceURL", server.Url);
				var run = Task.Run(() => Run("/src=" + Path.Combine(Dir, "in"), "/log=" + LogFile));
				// The server is killed only once the first upload has reached it, so the loss
				// happens in the middle of the run.
				Tools.WaitFor(() => server.OutputLines().Any(line => line.StartsWith("uploaded")));
				Thread.Sleep(500);
				server.Dispose();
				Assert.Equal(255, await run);
			}
			Assert.Contains($";ERROR;;{Resources.ConnectionFailed};;", Log());
			Assert.True(Regex.Matches(Log(), Resources.strConnectionFailed).Count < pdfs.Length / 2);
			// No input is printed, moved or deleted when the server goes away.
			Assert.All(pdfs, pdf => Assert.True(File.Exists(pdf)));
		}

		[Fact]
		public void RejectsAMissingSourceAndAnUnsupportedExtension()
		{
			Assert.Equal(255, Run("/log=" + LogFile));
			Assert.Contains($";ERROR;;{Resources.ParameterSRC};{Resources.CLStopped};", Log());

			string doc = Path.Combine(Dir, "letter.doc");
			File.WriteAllText(doc, "text");
			Assert.Equal(255, Run("/src=" + doc, "/log=" + LogFile));
			Assert.Contains($";ERROR;;{Resources.ParameterSRC};;{doc};", Log());
			Assert.Empty(PrintedFiles());
		}

		[Fact]
		public void ReportsAPdfNamedFileThatIsNoPdf()
		{
			string fake = Path.Combine(Dir, "fake.pdf");
			File.WriteAllText(fake, "no PDF");
			Assert.Equal(255, Run("/src=" + fake, "/log=" + LogFile));
			Assert.Matches($@"#\d+;ERROR;;{Resources.strConnectionFailed};;{fake};", Log());
			Assert.Empty(PrintedFiles());
		}
	}
}
