/*
 * Passes the arguments to PdfPrintHelper, runs it and returns its exit code.
 */
namespace PDFPrintCSCL
{
	static class Program
	{
		static int Main(string[] args)
		{
			PdfPrintHelper helper = new PdfPrintHelper(args);
			helper.Start();
			return helper.ExitStatusCode;
		}
	}
}
