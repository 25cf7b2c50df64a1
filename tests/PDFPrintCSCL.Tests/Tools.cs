using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using PDFPrintCSCL.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFPrintCSCL.Tests
{
	/// <summary>
	/// The print-service stand-in from stubs/PrintService on a port and an --out folder of its own.
	/// </summary>
	public class PrintServer : IDisposable
	{
		/// <summary>
		/// Both field initialisers run before the constructor body, so the command line it builds
		/// can use Port and Out.
		/// </summary>
		public readonly int Port = FreePort();
		public readonly string Out = Tools.NewFolder();
		readonly List<string> output = new List<string>();
		readonly Process process;

		public PrintServer() : this("--profiles Default,Second")
		{
		}

		internal PrintServer(string options)
		{
			process = Tools.Start("dotnet", Path.Combine(Tools.Root, "stubs/PrintService/bin/Debug/net10.0/PrintService.dll") + $" --port {Port} --out {Out} " + options);
			// OutputDataReceived fires on another thread, hence the lock. A null Data value marks
			// the end of the stream and is not stored.
			process.OutputDataReceived += (sender, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
			process.BeginOutputReadLine();
			Tools.WaitFor(() => OutputLines().Any(line => line.StartsWith("print service stand-in")));
		}

		public string Url => $"https://localhost:{Port}/PDFPrintServiceCSSOAP";

		public string[] OutputLines()
		{
			lock (output) return output.ToArray();
		}

		public static int FreePort()
		{
			// Port 0 lets the system choose a free port, which Stop releases again before the port
			// number is returned.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose()
		{
			// WaitForExit after Kill makes sure the process has ended before Dispose returns.
			if (!process.HasExited) process.Kill();
			process.WaitForExit();
		}
	}

	/// <summary>
	/// Base of the tests: each starts from an empty registry key holding only ServiceURL and puts
	/// the values that were there back afterwards.
	/// </summary>
	public abstract class ExeTest : IClassFixture<PrintServer>, IDisposable
	{
		static readonly string KeyName = Resources.RegistryKey + Resources.AppName;
		readonly Dictionary<string, object> saved;
		protected readonly PrintServer Server;
		protected readonly string Dir = Tools.NewFolder();
		protected string LogFile => Path.Combine(Dir, "log.txt");

		protected ExeTest(PrintServer server)
		{
			Server = server;
			using (var key = Registry.CurrentUser.CreateSubKey(KeyName))
			{
				// The existing values are kept here so that Dispose can write them back after the
				// test.
				saved = key.GetValueNames().ToDictionary(name => name, name => key.GetValue(name));
			}
			// The false argument means a key that is already missing throws nothing.
			Registry.CurrentUser.DeleteSubKeyTree(KeyName, false);
			SetValue("ServiceURL", server.Url);
			// Clearing the shared server's output folder makes PrintedFiles show only this test's
			// prints.
			foreach (string file in Directory.GetFiles(server.Out)) File.Delete(file);
		}

		protected static void SetValue(string name, object value)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(KeyName))
			{
				key.SetValue(name, value);
			}
		}

		protected static object GetValue(string name)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(KeyName))
			{
				return key.GetValue(name);
			}
		}

		protected string Pdf(string name, int pages = 1)
		{
			return Tools.MakePdf(Path.Combine(Dir, name), pages);
		}

		/// <summary>Starts PDFPrintCSCL.exe under Mono with the arguments and returns its exit code.</summary>
		protected int Run(params string[] args)
		{
			return Tools.RunIn(Dir, args);
		}

		protected string Log()
		{
			return File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
		}

		protected string[] PrintedFiles(PrintServer server = null)
		{
			// Sorting makes the comparison with an expected array independent of the order in
			// which the directory lists its files.
			return Directory.GetFiles((server ?? Server).Out).Select(Path.GetFileName).OrderBy(name => name).ToArray();
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree(KeyName, false);
			// Each value is written back with the type it was read as, so an int comes back as a
			// DWORD and a string as a string.
			foreach (var value in saved) SetValue(value.Key, value.Value);
		}
	}

	public static class Tools
	{
		public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
		public static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/PDFPrintCSCL.exe");

		static string FindRoot(string dir)
		{
			// The search walks up the parent folders until one holds the solution file. TrimEnd is
			// needed because GetDirectoryName of a/b/ gives a/b rather than a, and the walk would
			// never move up.
			return File.Exists(Path.Combine(dir, "PDFPrintCSCL.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
		}

		public static string NewFolder()
		{
			// The N format gives 32 hex digits with no hyphens.
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pdfprintcscl-tests", Guid.NewGuid().ToString("N"))).FullName;
		}

		public static Process Start(string program, string arguments, string workingDirectory = null)
		{
			// UseShellExecute has to be false for output to be redirected. The working directory
			// defaults to the repository root.
			var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory ?? Root };
			return Process.Start(info);
		}

		public static int RunIn(string workingDirectory, params string[] args)
		{
			// Each argument is wrapped in double quotes, so a path with spaces reaches the program
			// as one argument.
			using (var process = Start("mono", Exe + " " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")), workingDirectory))
			{
				// Standard output is read to the end before WaitForExit, so a full pipe cannot
				// stall the child process.
				process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		public static void WaitFor(Func<bool> condition)
		{
			// The condition is polled up to 300 times at 100 ms, about 30 seconds. The final
			// Assert fails the test if it still does not hold.
			for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
			Assert.True(condition());
		}

		/// <summary>Writes a valid PDF of the given number of empty pages.</summary>
		public static string MakePdf(string path, int pages)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// Object 1 is the catalog and object 2 the page tree, and pages follow from number 3.
			// For 2 pages the Kids are [3 0 R 4 0 R] with /Count 2, four objects in all.
			var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(3, pages).Select(n => n + " 0 R")) + "] /Count " + pages + " >>" };
			objects.AddRange(Enumerable.Repeat("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>", pages));
			var pdf = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (int i = 0; i < objects.Count; i++)
			{
				// All the text is ASCII, so the builder's length at this point equals the byte
				// offset of the object in the written file.
				offsets.Add(pdf.Length);
				pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
			}
			int xref = pdf.Length;
			// Entry 0 is the required free entry. Each following entry is exactly 20 bytes: ten
			// offset digits, a space, 00000, a space, n, a space and a newline.
			pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
			offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
			// /Size counts object 0 as well. startxref gives the byte offset at which the xref
			// section starts.
			pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
			File.WriteAllText(path, pdf.ToString());
			return path;
		}
	}
}
