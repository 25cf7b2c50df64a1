/*
 * Runs the built program end to end against the shared print server and checks what lands in the
 * server's output folder, the log and the registry. The tests cover the forms /src takes (file,
 * folder, wildcard, list file and bare name), the choice of print profile, the errors folder,
 * deletion, locked files, appending to the log and its language. Each test starts from a new
 * folder and a registry key that holds only ServiceURL. Each Run is a separate process, so one run
 * passes state to the next only through files and the registry.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PDFPrintCSCL.Properties;
using Xunit;

namespace PDFPrintCSCL.Tests
{
	public class JobTests : ExeTest
	{
		public JobTests(PrintServer server) : base(server)
		{
		}

		[Fact]
		public void PrintsOnePdfAndMakesAReadOnlyInputWritable()
		{
			string pdf = Pdf("a.pdf", 2);
			File.SetAttributes(pdf, FileAttributes.ReadOnly);
			// Nothing creates the logs folder beforehand, so a passing run shows that the program
			// creates the log's folder itself.
			string log = Path.Combine(Dir, "logs", "run.log");
			Assert.Equal(0, Run("/src=" + pdf, "/log=" + log));
			Assert.Equal(new[] { "a.pdf" }, PrintedFiles());
			Assert.False(new FileInfo(pdf).IsReadOnly);
			// The \1 back-reference requires the Printed record to carry the same job number as
			// the Uploaded record. The [\s\S]* part lets the match span the lines between them.
			Assert.Matches($@"#(\d+);EVENT;{Resources.eventUploaded};Ok;;{pdf};[\s\S]*#\1;EVENT;{Resources.eventPrinted};Ok;;{pdf};", File.ReadAllText(log));
		}

		[Fact]
		public void PrintsTheFolderAndItsSubfoldersOnlyWhenAsked()
		{
			SetValue("MaxThreads", 2);
			Pdf("in/a.pdf");
			Pdf("in/b.pdf");
			Pdf("in/sub/c.pdf");
			// notes.txt is not printed; only the .pdf files are.
			File.WriteAllText(Path.Combine(Dir, "in/notes.txt"), "");
			Assert.Equal(0, Run("/src=" + Path.Combine(Dir, "in")));
			// The server writes each print under its file name. The second run's a.pdf and b.pdf
			// therefore overwrite the first run's copies, and c.pdf is the only new name.
			Assert.Equal(new[] { "a.pdf", "b.pdf" }, PrintedFiles());
			Assert.Equal(0, Run("/src=" + Path.Combine(Dir, "in"), "/subfolders=true"));
			Assert.Equal(new[] { "a.pdf", "b.pdf", "c.pdf" }, PrintedFiles());
		}

		[Fact]
		public void PrintsOnlyTheFilesThatMatchAWildcard()
		{
			Pdf("a.pdf");
			Pdf("b1.pdf");
			Pdf("b2.pdf");
			Assert.Equal(0, Run("/src=" + Path.Combine(Dir, "b*.pdf")));
			Assert.Equal(new[] { "b1.pdf", "b2.pdf" }, PrintedFiles());
		}

		[Fact]
		public void PrintsEachEntryOfAListAndFailsOnAMissingList()
		{
			Pdf("one/a.pdf");
			Pdf("one/b1.pdf");
			Pdf("two/c.pdf");
			Pdf("three/d.pdf");
			string list = Path.Combine(Dir, "list.txt");
			// Each line is a separate source. The lines are a wildcard that matches only b1.pdf,
			// an empty line that yields nothing, a folder followed by text after a semicolon, and
			// a single file.
			File.WriteAllLines(list, new[] { Path.Combine(Dir, "one/b*.pdf"), "", Path.Combine(Dir, "two") + ";every PDF of two", Path.Combine(Dir, "three/d.pdf") });
			Assert.Equal(0, Run("/src=" + list));
			Assert.Equal(new[] { "b1.pdf", "c.pdf", "d.pdf" }, PrintedFiles());

			Assert.Equal(255, Run("/src=" + Path.Combine(Dir, "missing.txt"), "/log=" + LogFile));
			// Path.Combine joins with '/' on this platform, so the logged path is Dir followed by
			// /missing.txt.
			Assert.Contains($";ERROR;;{Resources.FileNotExist};;{Dir}/missing.txt;", Log());
		}

		[Fact]
		public void PrintsABareNameFromTheCurrentFolder()
		{
			Pdf("invoice.PDF");
			// Run uses Dir as the working directory, and the bare name finds invoice.PDF there
			// despite the upper-case extension.
			Assert.Equal(0, Run("/src=invoice"));
			Assert.Equal(new[] { "invoice.PDF" }, PrintedFiles());
		}

		[Fact]
		public void PrintsWithTheProfileFromConfigElseTheLastProfileElseTheServersFirst()
		{
			string pdf = Pdf("a.pdf");
			// The server's output also holds lines from earlier tests in this class, so only the
			// last matching line belongs to this run.
			Func<string> lastPrint = () => Server.OutputLines().Last(line => line.StartsWith("printed a.pdf"));
			Assert.Equal(0, Run("/src=" + pdf));
			// With no /config and no last-profile stored, the job goes to the server's first
			// profile. The fixture starts the server with Default,Second, so that is Default.
			Assert.Equal("printed a.pdf with profile Default", lastPrint());
			SetValue("last-profile", "Second");
			Assert.Equal(0, Run("/src=" + pdf));
			Assert.Equal("printed a.pdf with profile Second", lastPrint());
			// /config takes precedence over the stored last-profile.
			Assert.Equal(0, Run("/src=" + pdf, "/config=Default"));
			Assert.Equal("printed a.pdf with profile Default", lastPrint());
		}

		[Fact]
		public void MovesAFailedFileToTheErrorsFolderWithAnErrFile()
		{
			string pdf = Pdf("a.pdf");
			string errors = Path.Combine(Dir, "errors");
			SetValue("ErrorsFolder", errors);
			// The server has no profile named Missing and marks the job as failed with status 6.
			// The run then exits with 255 and moves the input.
			Assert.Equal(255, Run("/src=" + pdf, "/config=Missing"));
			Assert.False(File.Exists(pdf));
			Assert.True(File.Exists(Path.Combine(errors, "a.pdf")));
			// The .err file sits beside the moved PDF in the errors folder and holds the error
			// record.
			Assert.Contains($";ERROR;;{Resources.ErrorPrinting};{Resources.MovedToErrorFolder};{pdf};{errors};Missing;", File.ReadAllText(Path.Combine(errors, "a.err")));

			string other = Path.Combine(Dir, "other");
			Tools.MakePdf(Path.Combine(other, "a.pdf"), 2);
			// Pdf recreates the one-page input that the first run moved away. other already holds
			// a two-page a.pdf, so the byte comparison shows that the input replaced it.
			byte[] input = File.ReadAllBytes(Pdf("a.pdf"));
			Assert.Equal(255, Run("/src=" + pdf, "/config=Missing", "/err=" + other, "/log=" + LogFile));
			Assert.False(File.Exists(pdf));
			Assert.Equal(input, File.ReadAllBytes(Path.Combine(other, "a.pdf")));
			Assert.Contains($";EVENT;{Resources.FileIsOverwritten};Ok;;{pdf};{other};", Log());

			Pdf("a.pdf");
			// The relative /err path resolves against the working directory, which is Dir.
			Assert.Equal(255, Run("/src=" + pdf, "/config=Missing", "/err=bare"));
			Assert.True(File.Exists(Path.Combine(Dir, "bare", "a.pdf")));
			// None of the three runs printed anything.
			Assert.Empty(PrintedFiles());
		}

		[Fact]
		public void DeletesAPrintedFileWhenAsked()
		{
			string pdf = Pdf("a.pdf");
			Assert.Equal(0, Run("/src=" + pdf, "/del=true", "/log=" + LogFile));
			Assert.False(File.Exists(pdf));
			Assert.Equal(new[] { "a.pdf" }, PrintedFiles());
			Assert.Contains($";EVENT;{Resources.eventDeleted};Ok;;{pdf};", Log());
		}

		/// <summary>
		/// Under Mono another process's handle does not lock a file, so the locked cases run
		/// PdfPrintHelper, as Main does, in this process while it holds the file open.
		/// </summary>
		[Fact]
		public void SkipsALockedFileWithALockMarkerAndWaitsForItWhenAsked()
		{
			string pdf = Pdf("a.pdf");
			// FileShare.None keeps the file locked while PdfPrintHelper runs inside this same
			// process.
			using (new FileStream(pdf, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				var skipping = new PdfPrintHelper(new[] { "/src=" + pdf, "/log=" + LogFile });
				skipping.Start();
				// A locked file gives exit code 1 and leaves a .lock marker beside it.
				Assert.Equal(1, skipping.ExitStatusCode);
			}
			Assert.True(File.Exists(pdf + ".lock"));
			Assert.Contains($";ERROR;{Resources.FileIsBlocked};Ok;{Resources.LockFileIsCreated};{pdf};", Log());

			// While the marker exists the file is skipped even though nothing locks it any more.
			// The run still exits with 0 and prints nothing.
			Assert.Equal(0, Run("/src=" + pdf, "/log=" + LogFile));
			Assert.Contains($";ERROR;{Resources.LockIsExist};;{Resources.FileIsSkipped};{pdf};", Log());
			Assert.Empty(PrintedFiles());

			File.Delete(pdf + ".lock");
			var locked = new FileStream(pdf, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			// The lock is released about 2 seconds after the run starts. With /locked=wait the run
			// waits for that and then prints the file, exiting with 0.
			Task.Delay(2000).ContinueWith(task => locked.Dispose());
			var waiting = new PdfPrintHelper(new[] { "/src=" + pdf, "/locked=wait" });
			waiting.Start();
			Assert.Equal(0, waiting.ExitStatusCode);
			Assert.Equal(new[] { "a.pdf" }, PrintedFiles());
		}

		[Fact]
		public void AppendsOneLinePerRecordToAnExistingLog()
		{
			string pdf = Pdf("a.pdf");
			File.WriteAllText(LogFile, "earlier run" + Environment.NewLine);
			Assert.Equal(0, Run("/src=" + pdf, "/log=" + LogFile));
			string[] lines = File.ReadAllLines(LogFile);
			// One earlier line plus one Uploaded record and one Printed record give 3 lines.
			Assert.Equal(3, lines.Length);
			Assert.Equal("earlier run", lines[0]);
			// Every record reads: bracketed date, #job number, EVENT, message, Ok, an empty field,
			// path, an empty field, profile.
			Assert.All(lines.Skip(1), line => Assert.Matches($@"^\[[^;]+\];#\d+;EVENT;[^;]+;Ok;;{pdf};;Default;$", line));
		}

		[Fact]
		public void WritesGermanOrEnglishMessagesAndDatesAndStoresTheLanguage()
		{
			string pdf = Pdf("a.pdf");
			Assert.Equal(0, Run("/src=" + pdf, "/lang=DE", "/log=" + LogFile));
			string german = Resources.ResourceManager.GetString("eventPrinted", new CultureInfo("de-DE"));
			Assert.NotEqual(Resources.eventPrinted, german);
			// Line index 1 is the Printed record. A German date has the form dd.MM.yyyy followed
			// by the time.
			Assert.Matches($@"^\[\d\d\.\d\d\.\d{{4}} [^\]]+\];#\d+;EVENT;{german};", Log().Split('\n')[1]);
			// The language is stored as the string 2 for DE and 1 for EN.
			Assert.Equal("2", GetValue("language"));

			File.Delete(LogFile);
			Assert.Equal(0, Run("/src=" + pdf, "/lang=EN", "/log=" + LogFile));
			// An English date has the form M/d/yyyy with the time in AM or PM.
			Assert.Matches($@"^\[\d+/\d+/\d{{4}} [^\]]+ [AP]M\];#\d+;EVENT;{Resources.eventPrinted};", Log().Split('\n')[1]);
			Assert.Equal("1", GetValue("language"));
		}
	}
}
