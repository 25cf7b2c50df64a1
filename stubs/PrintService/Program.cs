// Stand-in for the PDF print server that PDFPrintCSCL calls: the WSTService2 SOAP service over
// HTTPS with Basic authentication. It answers GetServerVersion, GetSettingsCollection,
// UploadJobEx8 and GetStatus; the printer is a plain stand-in that takes queued jobs in turn,
// waits --delay seconds and "prints" each PDF by writing it into the --out folder under its
// label. Options: --port 8007, --out ./printed, --profiles Default, --delay 1, --user admin,
// --password PASSWORD_PLACEHOLDER. The certificate comes from stubs/trust-localhost.sh.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using UglyToad.PdfPig;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
int port = int.Parse(config["port"] ?? "8007");
string outFolder = Path.GetFullPath(config["out"] ?? "printed");
string[] profiles = (config["profiles"] ?? "Default").Split(',');
double delay = double.Parse(config["delay"] ?? "1", System.Globalization.CultureInfo.InvariantCulture);
string credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((config["user"] ?? "admin") + ":" + (config["password"] ?? "PASSWORD_PLACEHOLDER")));
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "localhost.crt"), Path.Combine(AppContext.BaseDirectory, "localhost.key"));
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
Directory.CreateDirectory(outFolder);

var statuses = new ConcurrentDictionary<string, int>();
var queue = new BlockingCollection<(string Guid, string Profile, string Label, byte[] File)>();
new Thread(() =>
{
	foreach (var job in queue.GetConsumingEnumerable())
	{
		Thread.Sleep(TimeSpan.FromSeconds(delay));
		if (profiles.Contains(job.Profile))
		{
			File.WriteAllBytes(Path.Combine(outFolder, Path.GetFileName(job.Label)), job.File);
			statuses[job.Guid] = 4;
			Console.WriteLine($"printed {job.Label} with profile {job.Profile}");
		}
		else
		{
			statuses[job.Guid] = 6;
			Console.WriteLine($"failed {job.Label}: no profile {job.Profile}");
		}
	}
}) { IsBackground = true }.Start();

XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
XNamespace service = "http://tempuri.org/";
XNamespace data = "http://schemas.datacontract.org/2004/07/WSTService";

object Upload(XElement request)
{
	byte[] file = Convert.FromBase64String((string)request.Element(service + "file"));
	string profile = (string)request.Element(service + "settingsName"), label = (string)request.Element(service + "label");
	int pages = 0;
	try
	{
		using var pdf = PdfDocument.Open(file);
		pages = pdf.NumberOfPages;
	}
	catch (Exception)
	{
	}
	string guid = "";
	if (pages > 0)
	{
		guid = Guid.NewGuid().ToString();
		statuses[guid] = 1;
		queue.Add((guid, profile, label, file));
	}
	Console.WriteLine($"uploaded {label} ({pages} pages, profile {profile}) as job '{guid}'");
	return new[] { new XElement(data + "JobGuid", guid), new XElement(data + "PageCount", pages) };
}

var app = builder.Build();
app.Run(async context =>
{
	if (context.Request.Headers.Authorization != credentials)
	{
		context.Response.StatusCode = 401;
		context.Response.Headers.WWWAuthenticate = "Basic realm=\"PrintService\"";
		return;
	}
	var request = (await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted)).Root.Element(soap + "Body").Elements().First();
	string operation = request.Name.LocalName;
	object result = operation switch
	{
		"GetServerVersion" => "PrintService stand-in 1.0",
		"GetSettingsCollection" => profiles.Select(name => new XElement(data + "EngineSettings", new XElement(data + "Name", name))),
		"UploadJobEx8" => Upload(request),
		"GetStatus" => statuses.GetValueOrDefault((string)request.Element(service + "jobGuid") ?? "", 0),
		_ => throw new InvalidOperationException("unknown operation " + operation),
	};
	var reply = new XElement(soap + "Envelope", new XElement(soap + "Body",
		new XElement(service + operation + "Response", new XElement(service + operation + "Result", result))));
	context.Response.ContentType = "text/xml; charset=utf-8";
	await context.Response.WriteAsync(reply.ToString(SaveOptions.DisableFormatting));
});
Console.WriteLine($"print service stand-in on https://localhost:{port}/, printing into {outFolder}");
app.Run();
