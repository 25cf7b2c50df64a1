// Client of the print service (WSTService2), in the form svcutil writes, with only the members
// that the program calls.
namespace PDFPrintCSCL.ServiceReference1
{
	using System.Runtime.Serialization;

	[DataContract(Name = "JobResult", Namespace = "http://schemas.datacontract.org/2004/07/WSTService")]
	public partial class JobResult : object
	{
		[DataMember]
		public string JobGuid { get; set; }

		[DataMember]
		public int PageCount { get; set; }
	}

	[DataContract(Name = "EngineSettings", Namespace = "http://schemas.datacontract.org/2004/07/WSTService")]
	public partial class EngineSettings : object
	{
		[DataMember]
		public string Name { get; set; }
	}

	/// <summary>
	/// ConfigurationName ties this contract to a client endpoint entry in the app configuration,
	/// and the constructor's endpointConfigurationName picks that entry by name.
	/// </summary>
	[System.ServiceModel.ServiceContract(ConfigurationName = "ServiceReference1.IWSTService2")]
	public interface IWSTService2
	{
		[System.ServiceModel.OperationContract(Action = "http://tempuri.org/IWSTService2/GetServerVersion", ReplyAction = "http://tempuri.org/IWSTService2/GetServerVersionResponse")]
		string GetServerVersion();

		[System.ServiceModel.OperationContract(Action = "http://tempuri.org/IWSTService2/GetSettingsCollection", ReplyAction = "http://tempuri.org/IWSTService2/GetSettingsCollectionResponse")]
		EngineSettings[] GetSettingsCollection();

		[System.ServiceModel.OperationContract(Action = "http://tempuri.org/IWSTService2/UploadJobEx8", ReplyAction = "http://tempuri.org/IWSTService2/UploadJobEx8Response")]
		JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] file);

		[System.ServiceModel.OperationContract(Action = "http://tempuri.org/IWSTService2/GetStatus", ReplyAction = "http://tempuri.org/IWSTService2/GetStatusResponse")]
		int GetStatus(string jobGuid);
	}

	public partial class WSTService2Client : System.ServiceModel.ClientBase<IWSTService2>, IWSTService2
	{
		// Mono's message formatter fills its serializer cache without a lock, so concurrent calls
		// from the worker threads can fail; the calls go one at a time.
		private readonly object calls = new object();

		/// <summary>
		/// The named endpoint supplies the address, binding and behaviours. Nothing in this class
		/// sets them itself.
		/// </summary>
		public WSTService2Client(string endpointConfigurationName) : base(endpointConfigurationName)
		{
		}

		public string GetServerVersion()
		{
			// The lock is held for the whole round trip. A long upload on one worker thread
			// therefore holds back the GetStatus polls of the others until it returns.
			lock (calls)
			{
				return base.Channel.GetServerVersion();
			}
		}

		public EngineSettings[] GetSettingsCollection()
		{
			return base.Channel.GetSettingsCollection();
		}

		public JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] file)
		{
			lock (calls)
			{
				// The whole file goes as one byte array inside a single message.
				return base.Channel.UploadJobEx8(ext, settingsName, gfiName, maxPages, additionalOutput, label, priority, file);
			}
		}

		public int GetStatus(string jobGuid)
		{
			lock (calls)
			{
				return base.Channel.GetStatus(jobGuid);
			}
		}
	}
}
