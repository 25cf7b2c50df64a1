/*
 * Builds Job objects from a source path (a single PDF, a folder, a wildcard pattern, or a .txt
 * list of such paths), keyed by input path, and runs them on numThreads worker threads. Start
 * loads the last job id from the registry, starts a watcher that sets ShouldStop when the server
 * stops answering, then blocks in CollectFiles until every worker has ended and saves the id. Each
 * worker claims a free job through GetNextJob, runs one step, and then removes the job or
 * schedules a retry after its WaitingTime. Jobs should be added with CreateJobs before Start,
 * because a worker that finds the dictionary empty stops everything.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using PDFPrintCSCL.Properties;
using System.Globalization;
using Microsoft.Win32;

namespace PDFPrintCSCL
{
	public class JobsDispatcher
	{
		/// <summary>
		/// Keyed by input path, so each path appears at most once. Every read and change is made
		/// under a lock on the dictionary.
		/// </summary>
		private Dictionary<string, Job> jobs = new Dictionary<string, Job>();
		/// <summary>
		/// Collects dispatcher-level records and the records copied from finished jobs; additions
		/// lock the list.
		/// </summary>
		public List<ErrorRecord> errors = new List<ErrorRecord>();
		/// <summary>
		/// Set by the connection watcher or by a worker that finds no jobs left. Workers check it
		/// only between steps.
		/// </summary>
		public bool ShouldStop;

		private class JobStatusData
		{
			public string Status { get; set; }
			public string Error { get; set; }
		}

		private string[] filters = { "*.pdf" };

		private int _numThreads;
		private int _ProcessingTimeout;
		public int ExitStatusCode;

		/// <summary>
		/// A stored value of zero or less reads as 1 worker.
		/// </summary>
		public int numThreads
		{
			get { return _numThreads > 0 ? _numThreads : 1; }
			set { _numThreads = value; }
		}
		/// <summary>
		/// A stored value of zero or less reads as 120. Job uses this as the number of one-second
		/// polls to wait for printing.
		/// </summary>
		public int ProcessingTimeout
		{
			get { return _ProcessingTimeout > 0 ? _ProcessingTimeout : 120; }
			set { _ProcessingTimeout = value; }
		}

		private delegate string[] GetJobGuidsSyncDelegate();

		/// <summary>
		/// Unlike Job's version, these records carry no job Id, because they describe
		/// dispatcher-level problems.
		/// </summary>
		private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
		{
			lock (errors)
			{
                ErrorRecord record = new ErrorRecord
                {
                    TypeMessage = typeMessage,
                    DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
                    ErrorKeyword = errorKeyword,
                    InFilePath = inFile,
                    Profile = profile,
                    ShortText = shortText,
                    ErrorMessage = errorMessage,
                    Action = action,
                    EndFolderPath = endFolder
                };
				errors.Add(record);
			}
		}

		/// <summary>
		/// When addJobError is true, the job's current Error text is first stored as a record in
		/// the job's own list. Then every record the job holds is copied into the shared list.
		/// </summary>
		private void AddError(Job job, bool addJobError)
		{
			if (addJobError)
			{
				ErrorRecord record = new ErrorRecord
				{
					TypeMessage = 1,
					DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
					ErrorKeyword = "ERROR",
					InFilePath = job.InputFile,
					Id = job.Id,
					Profile = job.Profile,
					ErrorMessage = job.Error,
					Action = "",
					EndFolderPath = ""
				};
				lock (job.Errors)
				{
					job.Errors.Add(record);
				}
			}
            foreach (var record in job.Errors)
            {
                lock (errors)
                {
                    errors.Add(record);
                }
            }
		}

		/// <summary>
		/// Returns the first job in dictionary order that is not claimed, is either untried or past
		/// its AllowedStartTime, and still has attempts left. An input with a .lock marker is
		/// skipped while it is still locked. The first claim gives the job the current
		/// ProcessId.Id. Setting Working under the lock keeps two workers from taking the same job.
		/// </summary>
		internal Job GetNextJob()
		{
			lock (jobs)
			{
				foreach (var job in jobs.Values)
				{
					if (!job.Working)
					{
						if ((job.CountAttempts > 0 && job.AllowedStartTime <= DateTime.Now) || job.CountAttempts == 0)
						{
							if (job.CountAttempts < job.MaxAttempts)
							{
								if (File.Exists(Path.Combine(Path.GetDirectoryName(job.InputFile), Path.GetFileName(job.InputFile) + ".lock")))
								{
									if (Job.IsLocked(job.InputFile))
									{
										continue;
									}
                                    if (job.Id == 0)
                                    {
                                        job.Id = ProcessId.Id;
                                    }
                                    job.Working = true;
								    return job;
								}
                                if (job.Id == 0)
                                {
                                    job.Id = ProcessId.Id;
                                }
                                job.Working = true;
                                return job;
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Deletes the job's temp folder if it exists, ignoring failures, and then drops the job by
		/// its input path.
		/// </summary>
		internal void RemoveJob(Job job)
		{
			lock (jobs)
			{
				if (Directory.Exists(job.TempFolder))
				{
					try
					{
						Directory.Delete(job.TempFolder, true);
					}
					catch
					{ }
				}
				jobs.Remove(job.InputFile);
			}
		}

		public void Start()
		{
            // CreateSubKey opens the key or creates it. A missing LastJobID value reads as 1.
            using (var key = Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
            {
                ProcessId.Id = Convert.ToInt32(key.GetValue("LastJobID", 1));
            }
			// The connection watcher runs beside the workers; CollectFiles blocks until all workers
			// exit, then saves the id.
			Thread connectionThread = new Thread(TestingConnection) { CurrentCulture = Thread.CurrentThread.CurrentCulture, CurrentUICulture = Thread.CurrentThread.CurrentUICulture };
			connectionThread.Start();
			CollectFiles();
		}

		/// <summary>
		/// Checks the server every 300 ms. The first failure logs an error, sets exit code -1 and
		/// raises ShouldStop, so workers end after their current step.
		/// </summary>
		private void TestingConnection()
		{
			while (true)
			{
				if (this.ShouldStop) break;
				if (!this.IsConnect())
				{
					this.ShouldStop = true;
					this.AddRecordToLog(1, "ERROR", "", "", "", Resources.ConnectionFailed, "", "");
					this.ExitStatusCode = -1;
					return;
				}
				Thread.Sleep(300);
			}
		}

		protected bool IsConnect()
		{
            try
            {
                Job.client.GetServerVersion();
                return true;
            }
			catch
			{
				return false;
			}
		}

		private void CollectFiles()
		{

			// Workers inherit the caller's culture, so resource strings and date text match the
			// calling thread.
			Thread[] threads = new Thread[numThreads];
			for (int i = 0; i < numThreads; i++)
			{
				threads[i] = new Thread(this.ProcessJobs) { CurrentCulture = Thread.CurrentThread.CurrentCulture, CurrentUICulture = Thread.CurrentThread.CurrentUICulture };
				threads[i].Start();
			}
			// Polls every 500 ms until no worker is alive. Only then is ProcessId.Id written back,
			// so a later run continues from it.
			while (true)
			{
				bool allThreadsAreDead = true;
				for (int i = 0; i < numThreads; i++)
				{
					if (threads[i].IsAlive)
					{
						allThreadsAreDead = false;
						break;
					}
				}
				if (allThreadsAreDead)
				{
					break;
				}
				Thread.Sleep(500);
			}
            using (var key = Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
            {
                key.SetValue("LastJobID", ProcessId.Id);
            }
		}

		public void CreateJobs(string sourceFilePath, string errorsFolder, string profile, bool processSubfolders, bool delInFile, bool skipLockedFile)
		{
			string inPath = sourceFilePath;

			// Every job made here gets one attempt and a 5-second retry delay.
			int maxAttempts = 1;
			int waitingTime = 5;

			List<Job> tempListJobs = new List<Job>();

			string ext = string.Empty;

			try
			{
				// If this throws, ext stays empty, so the path also reaches AddJobs and is
				// searched as a folder.
				ext = Path.GetExtension(inPath);
			}
			catch
			{
				AddRecordToLog(1, "ERROR", "", "", profile, Resources.ParameterSRC, "", "");
				this.ExitStatusCode = -1;
			}
			// An empty extension means a folder or an extensionless path. ".*" is the extension of
			// a wildcard such as C:\in\*.*.
			if (ext.ToUpper() == "" || ext.ToUpper() == ".PDF" || ext == ".*")
			{
				this.AddJobs(ref tempListJobs, ext, inPath, delInFile, errorsFolder, processSubfolders, maxAttempts, waitingTime, profile, skipLockedFile);
			}
			else
			{
				if (ext.ToUpper() == ".TXT")
				{
					if (File.Exists(inPath))
					{
						try
						{
							foreach (string item in File.ReadLines(inPath))
							{
                                if (!string.IsNullOrWhiteSpace(item))
                                {
                                    if (item.Contains(";"))
                                    {
                                        // Only the text before the first separator is used. Empty
                                        // pieces are dropped first, so ";C:\a.pdf;x" yields
                                        // C:\a.pdf.
                                        inPath = item.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)[0];
                                        ext = Path.GetExtension(inPath);
                                        this.AddJobs(ref tempListJobs, ext, inPath, delInFile, errorsFolder, processSubfolders, maxAttempts, waitingTime, profile, skipLockedFile);
                                    }
                                    else
                                    {
                                        ext = Path.GetExtension(item);
                                        this.AddJobs(ref tempListJobs, ext, item, delInFile, errorsFolder, processSubfolders, maxAttempts, waitingTime, profile, skipLockedFile);
                                    }
								}
							}
						}
						catch
						{
							AddRecordToLog(1, "ERROR", "", "", profile, Resources.ParameterSRC, "", "");
							this.ExitStatusCode = -1;
						}
					}
					else
                    {
                        AddRecordToLog(1, "ERROR", "", inPath, profile, Resources.FileNotExist, "", "");
                        this.ExitStatusCode = -1;
                    }
				}
				else
				{
					AddRecordToLog(1, "ERROR", "", inPath, profile, Resources.ParameterSRC, "", "");
					this.ExitStatusCode = -1;
				}
			}
			// Dictionary.Add throws ArgumentException for a path that is already queued. The
			// existing job is then reset to collected instead. Error is assigned before
			// CountAttempts because the Error setter increments the count.
			foreach (Job job in tempListJobs)
			{
				lock (this.jobs)
				{
					try
					{
						this.jobs.Add(job.InputFile, job);
					}
					catch (ArgumentException)
					{
						jobs[job.InputFile].Error = "";
						jobs[job.InputFile].CountAttempts = 0;
						jobs[job.InputFile].Status = Job.jobStatus.collected;
					}
				}
			}
		}

		private void AddJobs(ref List<Job> tempListFiles, string ext, string inPath, bool delInFile, string errFolder, bool processSubfolders, int maxAttempts, int waitingTime, string profile, bool skipLockedFile)
		{
			bool isWildcard = false;
			// Any "*" or "?" makes the path a pattern. For example, C:\in\a*.pdf searches C:\in
			// with the filter a*.pdf.
			if (inPath.Contains("*") || inPath.Contains("?"))
			{
				isWildcard = true;
			}
			if (ext.ToUpper() == ".PDF" && !isWildcard)
			{
				// A single named PDF gets a job only if it has no .lock marker; otherwise the skip
				// is logged.
				if (!File.Exists(Path.Combine(Path.GetDirectoryName(inPath), Path.GetFileName(inPath) + ".lock")))
				{
					Job job = new Job(inPath, delInFile, errFolder, profile, maxAttempts, waitingTime, this.ProcessingTimeout, skipLockedFile);
					try
					{
						tempListFiles.Add(job);
					}
					catch
					{ }
				}
				else
				{
					AddRecordToLog(1, "ERROR", Resources.LockIsExist, inPath, profile, "", Resources.FileIsSkipped, "");
					return;
				}
			}
			else
			if (ext.ToUpper() == "" || isWildcard)
			{       
                // A wildcard's pattern applies to this input only; folder inputs use "*.pdf".
                string[] inputFilters = isWildcard ? new [] { Path.GetFileName(inPath) } : this.filters;
				foreach (string filter in inputFilters)
				{
					AddFilesToList(ref tempListFiles, inPath, delInFile, errFolder, processSubfolders, maxAttempts, waitingTime, profile, filter, skipLockedFile, isWildcard);
				}
			}
		}

		private void AddFilesToList(ref List<Job> list, string inFolder, bool delInFile, string errFolder, bool subfolders, int maxAttempts, int waitingTime, string profile, string filter, bool skipLockedFile, bool isWildcard)
		{
			string[] filesPath = null;

			try
            {
			    // For a wildcard the folder is taken from the part before the pattern; a folder
			    // that cannot be read adds no jobs and is reported as an error.
			    filesPath = Directory.GetFiles(isWildcard ? Path.GetDirectoryName(inFolder) : inFolder, filter, subfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
			}
            catch
			{
				AddRecordToLog(1, "ERROR", "", inFolder, profile, Resources.FileNotExist, "", "");
				this.ExitStatusCode = -1;
			}

			if (filesPath != null)
			{
				foreach (string path in filesPath)
				{
					// Files with a .lock marker next to them are logged as skipped instead of
					// being queued.
					if (!File.Exists(Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(path) + ".lock")))
					{
						Job job = new Job(path, delInFile, errFolder, profile, maxAttempts, waitingTime, this.ProcessingTimeout, skipLockedFile);
						try
						{
							list.Add(job);
						}
						catch
						{}

					}
					else
					{
						AddRecordToLog(1, "ERROR", Resources.LockIsExist, path, profile, "", Resources.FileIsSkipped, "");
					}
				}
			}
		}

		private void ProcessJobs()
		{
			while (true)
			{
				if (this.ShouldStop)
					break;

				Job j = this.GetNextJob();

				// When no job is free but some remain, the loop goes straight back to GetNextJob.
				// An empty dictionary ends this worker and, through ShouldStop, all the others.
				if (j == null)
				{
					lock (this.jobs)
					{
						if (this.jobs.Count == 0)
						{
							this.ShouldStop = true;
							break;
						}
						else
						{
							continue;
						}
					}
				}

				j.ProcessOneStep();

				if (j.Status == Job.jobStatus.stopped)
				{
					this.ExitStatusCode = -1;
				}

				if (j.Status == Job.jobStatus.stopped || j.Status == Job.jobStatus.finished)
				{                    
                    // A job's -1 always wins; otherwise the first nonzero code is kept. For
                    // example, a current 0 with a job's 1 gives 1, and a current 1 with a job's 0
                    // stays 1.
                    this.ExitStatusCode = j.ExitStatusCode == -1 ? -1 : this.ExitStatusCode == 0 ? j.ExitStatusCode : this.ExitStatusCode;
					this.AddError(j, j.Status == Job.jobStatus.stopped);
					this.RemoveJob(j);
					continue;
				}

				// With attempts used up, the job is dropped with exit code -1, and its last Error
				// message is recorded if it has one.
				if (j.CountAttempts >= j.MaxAttempts)
				{
					this.ExitStatusCode = -1;
                    if (!String.IsNullOrWhiteSpace(j.Error))
                    {
                        this.AddError(j, true);
                    }
					this.RemoveJob(j);
					continue;
				}
				if (j.CountAttempts < j.MaxAttempts)
				{
					lock (this.jobs)
					{
						// The retry time is now plus WaitingTime. GetNextJob ignores it while
						// CountAttempts is 0, so a job that failed without counting an attempt,
						// such as a locked input, is offered again at once.
						jobs[j.InputFile].AllowedStartTime = DateTime.Now.AddSeconds(j.WaitingTime);
						jobs[j.InputFile].CountAttempts = j.CountAttempts;
					}
					j.Working = false;
					continue;
				}
			}
		}
	}
}
