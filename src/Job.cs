/*
 * Moves one input PDF through a small state machine. UploadFile sends the file's bytes through the
 * shared service client and marks the job uploaded once the server reports a status from 1 to 5.
 * DownloadFile then polls that status once per second until it reaches 4, fails, or
 * ProcessingTimeout runs out. On success the input may be deleted; on error it is copied into
 * ErrorsFolder next to a .err text file and the original is deleted. Outcomes are stored in Errors
 * under a lock, and every assignment to Error counts one attempt, which the dispatcher compares
 * with MaxAttempts.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using PDFPrintCSCL.ServiceReference1;
using PDFPrintCSCL.Properties;
using System.Globalization;

namespace PDFPrintCSCL
{
	public class Job
	{
		/// <summary>
		/// A static field initializer, so it holds whatever PdfPrintHelper.client is when Job's
		/// static fields are initialized, and every job shares it.
		/// </summary>
		internal static WSTService2Client client = PdfPrintHelper.client;
		/// <summary>
		/// Number of uploads in progress across all jobs and threads; it changes only through
		/// Interlocked so that concurrent workers do not lose updates.
		/// </summary>
		private static int _uploadCounter = 0;
		/// <summary>
		/// Set by the dispatcher after a failed attempt; until this time passes, a job with
		/// attempts already counted is not handed out again.
		/// </summary>
		internal DateTime AllowedStartTime;
		private int _maxAttempts;
		private int _waitingTime;
		private string _error;

		private class UploadJobData
		{
			public string Ext { get; set; }
			public string SettingsName { get; set; }
			public int MaxPages { get; set; }
			public string AdditionalOutput { get; set; }
			public string Label { get; set; }
			public string FilePath { get; set; }
			public int Priority { get; set; }
			public string GfiName { get; set; }

			public UploadJobData()
			{
                Ext = "";
                SettingsName = "";
                AdditionalOutput = "";
                Priority = 5;
                GfiName = "";
			}
		}

		private delegate void AddJobSyncDelegate(JobResult jobResult);
		internal List<ErrorRecord> Errors = new List<ErrorRecord>();

		/// <summary>
		/// Stamps the record with the current local time and this job's Id. The lock is needed
		/// because the dispatcher also adds to this list and reads it. In this code, type 1 marks
		/// errors and type 2 marks events.
		/// </summary>
		private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
		{
			lock (Errors)
			{
                ErrorRecord record = new ErrorRecord
                {
                    TypeMessage = typeMessage,
                    DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
                    ErrorKeyword = errorKeyword,
                    ShortText = shortText,
                    InFilePath = inFile,
                    Profile = profile,
                    Id = Id,
                    ErrorMessage = errorMessage,
                    Action = action,
                    EndFolderPath = endFolder
                };
				Errors.Add(record);
			}
		}

		internal int Id { get; set; }
		internal int ExitStatusCode { get; set; }
		internal string ErrorsFolder { get; set; }
		internal string InputFile { get; set; }
		internal bool DelInFile { get; set; }
		internal bool SkipLockedFile { get; set; }
		internal string Profile { get; set; }
		private string guid { get; set; }
		internal String JobGuId { get; set; }
		internal int ProcessingTimeout { get; set; }
		internal string TempFolder { get; set; }

		/// <summary>
		/// A stored value of zero or less reads as 1, so a job is always tried at least once; for
		/// example, a constructor argument of 0 gives 1.
		/// </summary>
		internal int MaxAttempts
		{
			get { return _maxAttempts > 0 ? _maxAttempts : 1; }
			set { _maxAttempts = value; }
		}

		/// <summary>
		/// A stored value of zero or less reads as 10 seconds, which is the delay the dispatcher
		/// adds before a retry.
		/// </summary>
		internal int WaitingTime
		{
			get { return _waitingTime > 0 ? _waitingTime : 10; }
			set { _waitingTime = value; }
		}

		internal int CountAttempts { get; set; }

		/// <summary>
		/// Every assignment through this setter, including an empty string, increments
		/// CountAttempts. To clear the message without using up an attempt, the code below writes
		/// _error directly.
		/// </summary>
		internal string Error
		{
			get { return _error; }
			set
			{
				_error = value;
				CountAttempts++;
			}
		}

		internal bool Working { get; set; }
		internal jobStatus Status { get; set; }

		/// <summary>
		/// These are local job states. They are distinct from the numeric server codes returned by
		/// GetStatus.
		/// </summary>
		internal enum jobStatus { collected = 0, stopped = 1, uploaded = 2, printed = 3, finished = 4, error = 5 };

		internal Job(string inputFile, bool delInFile, string errFolder, string profile, int maxAttempts, int waitingTime, int processingTimeout, bool skipLockedFile)
		{
			this.InputFile = inputFile;
			this.DelInFile = delInFile;
			this.ErrorsFolder = errFolder;
			this.Profile = profile;
			this.MaxAttempts = maxAttempts;
			this.WaitingTime = waitingTime;
			this.ProcessingTimeout = processingTimeout;
			this.SkipLockedFile = skipLockedFile;
			this.guid = System.Guid.NewGuid().ToString().Trim('{', '}');
			// A per-job folder under the user's temp path, made unique by the GUID. It is only
			// built here; the dispatcher's RemoveJob deletes it if it exists.
			this.TempFolder = Path.Combine(Path.GetTempPath(), "GalviVel", Resources.AppName, this.guid);
            this.Status = Job.jobStatus.collected;
			this.Working = false;
			this._error = "";
		}

		/// <summary>
		/// Probes the file by opening it for writing. Success means it is not locked. Any exception
		/// (sharing violation, access denied, read-only) counts as locked, and so does a file that
		/// does not exist.
		/// </summary>
		public static bool IsLocked(string filePath)
		{
			if (File.Exists(filePath))
			{
				try
				{
					using (FileStream fs = File.OpenWrite(filePath))
					{
						fs.Close();
					}
					return false;
				}
				catch
				{
				}
			}
			return true;
		}

		private static bool IsFileReadOnly(string filePath)
		{
			FileInfo fileInfo = new FileInfo(filePath);
			return fileInfo.IsReadOnly;
		}

		private static void IncrementUploadCounter()
		{
			Interlocked.Increment(ref _uploadCounter);
		}

		private static void DecrementUploadCounter()
		{
			Interlocked.Decrement(ref _uploadCounter);
		}

		/// <summary>
		/// Runs on the calling thread; UploadFile calls it and then reads JobGuId.
		/// </summary>
		private void UploadJob(UploadJobData d)
		{
            IncrementUploadCounter();
            try
            {
                byte[] fileBuffer = File.ReadAllBytes(d.FilePath);

                JobResult jobResult = client.UploadJobEx8(d.Ext.ToUpper(), d.SettingsName, d.GfiName, d.MaxPages, d.AdditionalOutput, d.Label, d.Priority, fileBuffer);

                if (!String.IsNullOrEmpty(jobResult.JobGuid) && jobResult.PageCount > 0)
                {
                    this.JobGuId = jobResult.JobGuid;
                }
            }
            catch
            {}
            finally
			{
                DecrementUploadCounter();
			}
		}

		internal void UploadFile()
		{
			// Only collected jobs are uploaded; for any other status this does nothing, so
			// ProcessOneStep can call it on every step.
			if (this.Status == Job.jobStatus.collected)
			{
				if (File.Exists(this.InputFile))
				{
					// The read-only attribute is cleared so that the write probe in IsLocked and
					// the later delete or move can succeed.
					if (IsFileReadOnly(this.InputFile))
					{
						try
						{
							File.SetAttributes(this.InputFile, FileAttributes.Normal);
						}
						catch
						{
							this.Error = Resources.ReadOnly;
							this.Status = Job.jobStatus.stopped;
						}
					}
					// The marker name is the full input name plus ".lock"; for example,
					// C:\in\a.pdf gives C:\in\a.pdf.lock. The dispatcher skips inputs that already
					// have this marker.
					string lockFilePath = Path.Combine(Path.GetDirectoryName(this.InputFile), Path.GetFileName(this.InputFile) + ".lock");
					if (Job.IsLocked(this.InputFile))
					{
						// With SkipLockedFile, the job leaves a marker and finishes with exit code
						// 1 rather than -1. Without it, the method returns with the status and
						// attempt count unchanged, so the job stays collected and is offered again
						// without using up an attempt.
						if (this.SkipLockedFile)
						{
							try
							{
								if (!File.Exists(lockFilePath))
									File.Create(lockFilePath).Dispose();
							}
							catch
							{ }
							this.ExitStatusCode = 1;
							this.Status = Job.jobStatus.finished;
							this.AddRecordToLog(2, "ERROR", Resources.FileIsBlocked, this.InputFile, this.Profile, "Ok", Resources.LockFileIsCreated, "");
							return;
						}
						else
						{
							Thread.Sleep(100);
							return;
						}
					}
					if (client != null)
					{
						try
						{
							string inPath = this.InputFile;
							int maxPages = -1;
							string label = Path.GetFileName(inPath);
							string ext = Path.GetExtension(inPath).ToLower().TrimStart('.');
                            UploadJobData data = new UploadJobData()
                            {
                                Ext = ext,
                                SettingsName = this.Profile,
                                MaxPages = maxPages,
                                Label = label,
                                FilePath = inPath,
                                Priority = 5,
                                GfiName = ""
                            };
                            UploadJob(data);

                            // GetStatus returns 0 both when the server reports 0 and when the call
                            // throws; either way it is treated as a connection failure. Values
                            // from 1 to 5 count as uploaded. Any other value changes nothing here,
                            // and the job remains collected.
                            int jobStatus = this.GetStatus();
                            if (jobStatus == 0)
                            {
                                this.Error = Resources.strConnectionFailed;
                                this.Status = Job.jobStatus.stopped;
                                return;
                            }
                            else if (0 < jobStatus && jobStatus < 6)
                            {
                                // The field is written directly so that clearing the message does
                                // not count an attempt.
                                _error = string.Empty;
                                this.AddRecordToLog(2, "EVENT", Resources.eventUploaded, this.InputFile, this.Profile, "Ok", "", "");
                                this.Status = Job.jobStatus.uploaded;
                            }
						}
						catch (Exception exc)
						{
							// The status stays collected, so the dispatcher retries the upload
							// after WaitingTime until MaxAttempts is reached.
							this.Error = exc.Message;
						}
					}
					else
					{
						this.Error = Resources.ConnectionFailed;
						this.Status = Job.jobStatus.stopped;
						return;
					}
				}
				else
				{
					this.Error = Resources.FileNotExist;
					this.Status = Job.jobStatus.stopped;
				}
			}
		}

		/// <summary>
		/// The three status checks run one after another in a single call. A job that becomes
		/// printed or error in the polling block is therefore finished or moved in the same call.
		/// </summary>
		internal void DownloadFile()
		{
			string errorMessage = string.Empty;
			if (this.Status == Job.jobStatus.uploaded)
			{
				int resultGetStatus = this.GetStatus();
				int i = 0;
				// Polls once per second while the server code is any nonzero value below 4. The
				// counter allows ProcessingTimeout + 1 sleeps; for example, a timeout of 120 gives
				// up to 121 polls after the first check.
				while (i <= this.ProcessingTimeout && resultGetStatus != 0 && resultGetStatus < 4)
				{
					Thread.Sleep(1000);
					i++;
					resultGetStatus = this.GetStatus();
				}
				// Code 4 means printed, 6 or above means a print error, and 0 means a connection
				// failure. Anything else, meaning 5 or a value still below 4 when the loop ran
				// out, is reported as a time limit.
				if (resultGetStatus == 4)
				{
                    this.AddRecordToLog(2, "EVENT", Resources.eventPrinted, this.InputFile, this.Profile, "Ok", "", "");
					this.Status = jobStatus.printed;
					_error = string.Empty;
				}
				else if (resultGetStatus >= 6)
				{
					errorMessage = Resources.ErrorPrinting;
					this.Status = jobStatus.error;
				}
				else if (resultGetStatus == 0)
				{
					errorMessage = Resources.strConnectionFailed;
					this.Status = jobStatus.error;
					Thread.Sleep(500);
				}
				else
				{
					errorMessage = Resources.TimeLimitExceeded;
					this.Status = jobStatus.error;
					Thread.Sleep(500);
				}
			}
			// Every error path sets exit code -1 and ends with the job finished, whether or not
			// the input could be moved, so the dispatcher removes it.
			if (this.Status == jobStatus.error)
			{
				this.ExitStatusCode = -1;
				if (!string.IsNullOrWhiteSpace(this.ErrorsFolder))
				{
					bool isPrepared = true;
					if (!Directory.Exists(this.ErrorsFolder.Trim()))
					{
						try
						{
							Directory.CreateDirectory(this.ErrorsFolder.Trim());
						}
						catch
						{
							isPrepared = false;
						}
					}
					if (isPrepared)
					{
						try
						{
							bool directoryOrFileWereOverwritten = false;
							string pathToFile = Path.Combine(this.ErrorsFolder, Path.GetFileName(this.InputFile));
							// An existing file at the destination has its attributes cleared so
							// that File.Copy with overwrite can replace it. A directory of that
							// name is emptied instead. Both cases log an overwrite event once the
							// move succeeds.
							if (File.Exists(pathToFile))
                            {
                                directoryOrFileWereOverwritten= true;
                                File.SetAttributes(pathToFile, FileAttributes.Normal);
                            }
							else if (Directory.Exists(pathToFile))
                            {
                                directoryOrFileWereOverwritten = true;
                                ClearFolder(pathToFile);
                            }
                            // Copying first and then deleting keeps the original until the copy
                            // exists. If any step throws, the catch logs FileIsBlocked in place of
                            // the original error message.
                            File.Copy(this.InputFile, Path.Combine(this.ErrorsFolder.Trim(), Path.GetFileName(this.InputFile)), true);
							File.SetAttributes(this.InputFile, FileAttributes.Normal);
							File.Delete(this.InputFile);
							// The .err file beside the copied input holds the text of the same
							// record that is added to the log.
							string[] errors = { FullErrorRecord(1, "ERROR", "", this.InputFile, this.Profile, errorMessage, Resources.MovedToErrorFolder, this.ErrorsFolder) };
							CreateErrFile(pathToFile, errors);
                            AddRecordToLog(1, "ERROR", "", this.InputFile, this.Profile, errorMessage, Resources.MovedToErrorFolder, this.ErrorsFolder);
                            if (directoryOrFileWereOverwritten)
                            {
                                this.AddRecordToLog(2, "EVENT", Resources.FileIsOverwritten, this.InputFile, this.Profile, "Ok", "", this.ErrorsFolder);
                            }
						}
						catch
							{
                                AddRecordToLog(1, "ERROR", "", this.InputFile, this.Profile, Resources.FileIsBlocked, "", "");
                            }
					}
					else
					{
						AddRecordToLog(1, "ERROR", "", this.InputFile, this.Profile, errorMessage, "", "");
					}
				}
                else
                {
                    AddRecordToLog(1, "ERROR", "", this.InputFile, this.Profile, errorMessage, "", "");
                }
                this.Status = jobStatus.finished;
			}

			// If deletion fails, Error counts an attempt and the status stays printed. The next
			// step then repeats only this block, because the upload and polling blocks skip a
			// printed job.
			if (this.Status == jobStatus.printed)
			{
				try
				{
					if (this.DelInFile)
					{
						File.Delete(this.InputFile);
						this.AddRecordToLog(2, "EVENT", Resources.eventDeleted, this.InputFile, this.Profile, "Ok", "", "");
					}
					this.Status = jobStatus.finished;
					_error = string.Empty;
					this.CountAttempts = 0;
				}
				catch (Exception ex)
				{
					this.Error = ex.Message;
					this.ExitStatusCode = -1;
				}
			}
		}

		/// <summary>
		/// Builds the same record as AddRecordToLog, but returns its FullDescription text instead
		/// of storing it.
		/// </summary>
		private string FullErrorRecord(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
		{
			var record = new ErrorRecord
            {
                TypeMessage = typeMessage,
                DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
                ErrorKeyword = errorKeyword,
                ShortText = shortText,
                InFilePath = inFile,
                Profile = profile,
                Id = this.Id,
                ErrorMessage = errorMessage,
                Action = action,
                EndFolderPath = endFolder
            };
			return record.FullDescription;
		}

		private static void ClearFolder(string path)
		{
			DirectoryInfo dir = new DirectoryInfo(path);
			// Each file's attributes are cleared before deletion so that read-only files can be
			// removed. A file that still cannot be deleted is left in place, and the loop
			// continues.
			foreach (FileInfo file in dir.GetFiles())
			{
				try
				{
					File.SetAttributes(file.FullName, FileAttributes.Normal);
					file.Delete();
				}
				catch
				{ }
			}
			foreach (DirectoryInfo subDirectory in dir.GetDirectories())
			{
				try
				{
					dir.Delete(true);
				}
				catch
				{ }
			}
		}

		private static void CreateErrFile(string parentFile, IEnumerable<string> errors)
		{
			// The name comes from the parent path without its extension; for example, D:\err\a.pdf
			// gives D:\err\a.err. An existing file is replaced, and each string is appended on its
			// own line.
			string errFile = Path.Combine(Path.GetDirectoryName(parentFile), Path.GetFileNameWithoutExtension(parentFile) + ".err");
			if (File.Exists(errFile))
				File.Delete(errFile);
			File.Create(errFile).Dispose();
            foreach (string error in errors)
				File.AppendAllText(errFile, error + Environment.NewLine);
		}

		/// <summary>
		/// The order matters. An upload that succeeds leaves the job uploaded, so DownloadFile
		/// polls it in the same call. One step can therefore take a job from collected to finished.
		/// </summary>
		internal void ProcessOneStep()
		{
			UploadFile();
			DownloadFile();
		}

		/// <summary>
		/// Any exception becomes 0, which both callers treat as a connection failure.
		/// </summary>
		private int GetStatus()
		{
            try
            {
                return client.GetStatus(JobGuId);
            }
            catch
            {
                return 0;
            }
		}
	}
}
