/*
 * Runs a command-line PDF print job against a remote SOAP service. The constructor loads
 * connection and default settings from the current user's registry, builds one shared service
 * client and then applies command-line switches through Parser. Start fetches the engine profiles
 * from the service and checks that a source and a profile exist. It then hands the work to a
 * JobsDispatcher and sets ExitStatusCode. If a log path was given, it ends by writing its own and
 * the dispatcher's ErrorRecord entries to that file, one semicolon-separated line per entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PDFPrintCSCL.ServiceReference1;
using Microsoft.Win32;
using System.Globalization;
using System.Windows.Forms;
using System.Threading;

namespace PDFPrintCSCL
{
    /// <summary>
    /// Hands out increasing numeric ids from a static counter.
    /// </summary>
    public static class ProcessId
    {
        private static int _id = 1;
        public static int Id
        {
            // Returns the current value and then increments it, so the first read gives 1 and the
            // next gives 2; the setter resets the next value handed out.
            get { return _id++; }
            set { _id = value; }
        }
    }

    /// <summary>
    /// One log entry, turned into a single text line by FullDescription.
    /// </summary>
    public class ErrorRecord
    {
        public int TypeMessage { get; set; }
        public string DateTime { get; set; }
        public string ErrorKeyword { get; set; }
        public string ShortText { get; set; }
        public string InFilePath { get; set; }
        public int Id { get; set; }
        public string Profile { get; set; }
        public string ErrorMessage { get; set; }
        public string Action { get; set; }
        public string EndFolderPath { get; set; }

        /// <summary>
        /// Fields come out in a fixed order that differs from the property order, and TypeMessage
        /// is left out. For example, DateTime "d", Id 7 and ErrorKeyword "ERROR" with all else
        /// empty gives "[d];#7;ERROR;;;;;;;". An Id of 0 or less leaves the second field empty.
        /// </summary>
        public string FullDescription
        {
            get
            {
                return "[" + DateTime + "];" +
                    (Id > 0 ? "#" + Id : "") + ";" +
                    ErrorKeyword + ";" +
                    ShortText + ";" +
                    ErrorMessage + ";" +
                    Action + ";" +
                    InFilePath + ";" +
                    EndFolderPath + ";" +
                    Profile + ";";
            }
        }
    }

    /// <summary>
    /// Holds the parsed switches and registry settings for one run and collects the entries that
    /// SaveToLog writes.
    /// </summary>
    class PdfPrintHelper
    {
        /// <summary>
        /// Static, so every instance shares one client, and InitClient builds it only while it is
        /// still null.
        /// </summary>
        internal static WSTService2Client client;
        internal bool ShouldStop;

        string _sourceFilePath;
        string _pdfPrintProfile;
        string _errorsFolder;
        string _logFilePath;
        string _userInterfaceLanguage;
        bool _processSubfolders;
        /// <summary>
        /// Stays 0 on success; Start sets -1 on its own failures or copies the dispatcher's code
        /// after the jobs run.
        /// </summary>
        public int ExitStatusCode = 0;
        bool _deleteInFile = false;
        bool _skipLockedFile = true;

        #region Response
        /// <summary>
        /// Adds an entry stamped with the current local time in the current culture. Id is never
        /// set here, so these lines have an empty id field.
        /// </summary>
        private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
        {
            // Guarded by the same lock that SaveToLog takes while it writes the list.
            lock (errors)
            {
                var error = new ErrorRecord()
                {
                    TypeMessage = typeMessage,
                    DateTime = System.DateTime.Now.ToString(CultureInfo.CurrentCulture),
                    ErrorKeyword = errorKeyword,
                    InFilePath = inFile,
                    Profile = profile,
                    ShortText = shortText,
                    ErrorMessage = errorMessage,
                    Action = action,
                    EndFolderPath = endFolder
                };
                errors.Add(error);
            }
        }
        #endregion
        #region Parameters
        private string ServiceUrl { get; set; }
        private string User { get; set; }
        private string Password { get; set; }
        private int MaxThreads { get; set; }
        private int ProcessingTimeout { get; set; }
        public string SourceFilePath 
        {
            get { return _sourceFilePath; }
            set
            {
                string arg = GetParameterValue(value, "src", false);
                // A value with no drive colon or slash is taken as a file name in the current
                // directory. For example, "/src=invoice" becomes "<cwd>/invoice.PDF".
                if (!(arg.Contains(":") || arg.Contains("/") || arg.Contains(@"\")))
                {
                    arg = CurrentDirectory() + System.IO.Path.DirectorySeparatorChar + arg + ".PDF";
                }
                _sourceFilePath = arg;
            }
        }
        public string PdfPrintProfile 
        {
            get { return _pdfPrintProfile; }
            set
            {
                // An empty or whitespace value is ignored, so a profile read from the registry or
                // set earlier is kept.
                string arg = GetParameterValue(value, "config", false);
                if (!string.IsNullOrWhiteSpace(arg))
                {
                    _pdfPrintProfile = arg;
                }
            }
        }
        public string ErrorsFolder
        {
            // Not cached: each read with no folder set opens the registry key again, and
            // CreateSubKey creates the key if it does not exist. The stored value is the result,
            // or null if none is stored.
            get
            {
                string retval;
                if (string.IsNullOrWhiteSpace(_errorsFolder))
                {
                    using (RegistryKey rkApp = Registry.CurrentUser.CreateSubKey(Properties.Resources.RegistryKey + AppName))
                    {
                        retval = rkApp.GetValue("ErrorsFolder", _errorsFolder) as string;
                    }
                }
                else
                {
                    return _errorsFolder;
                }
                return retval;
            }
            set
            {
                // Strips the switch and quotes directly instead of calling GetParameterValue. As
                // with the source path, a bare name with no colon or slash is placed under the
                // current directory.
                string arg = value.Replace("/err=", string.Empty).Replace("[\"]", string.Empty).Replace("\"", string.Empty);
                if (!(string.IsNullOrWhiteSpace(arg) ||
                    arg.Contains(":") ||
                    arg.Contains("/") ||
                    arg.Contains(@"\")))
                {
                    arg = CurrentDirectory() + System.IO.Path.DirectorySeparatorChar + arg;
                }
                _errorsFolder = arg;
            }
        }

        /// <summary>
        /// The constructor assigns an empty string, which the setter ignores, so a log is written
        /// only when a /log= switch supplies a path.
        /// </summary>
        public string LogFilePath
        {
            get
            {
                return _logFilePath;
            }
            set
            {
                string arg = GetParameterValue(value, "log", false);
                if (!string.IsNullOrWhiteSpace(arg))
                {
                    _logFilePath = arg;
                }
            }
        }

        public string UserInterfaceLanguage
        {
            get
            {
                return _userInterfaceLanguage;
            }
            set
            {
                // The language code is compared in upper case, so "en" and "EN" both match.
                string arg = GetParameterValue(value, "lang", true);
                if (!string.IsNullOrWhiteSpace(arg))
                {
                    // The codes "1", "2" and "0" go to the registry, and the culture change
                    // applies only to the calling thread. A culture that cannot be created leaves
                    // the previous one in place.
                    if (arg == "EN")
                    {
                        _userInterfaceLanguage = "1";
                        try
                        {
                            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                        }
                        catch
                        {
                        }
                    }
                    else if (arg == "DE")
                    {
                        _userInterfaceLanguage = "2";
                        try
                        {
                            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        _userInterfaceLanguage = "0";
                    }
                    // Any non-blank language switch is written to the registry, so it becomes the
                    // default for later runs.
                    using (RegistryKey rkApp = Registry.CurrentUser.CreateSubKey(Properties.Resources.RegistryKey + AppName))
                    {
                        rkApp.SetValue("language", _userInterfaceLanguage);
                    }
                }
            }
        }

        void SetProcessSubfolders(string str)
        {
            string arg = GetParameterValue(str, "subfolders", true);
            // Only the text "TRUE", in any case, turns subfolder processing on; every other value
            // turns it off.
            _processSubfolders = arg == "TRUE";
        }
        void SetDeleteInFile(string str)
        {
            string arg = str.Replace("/del=", string.Empty).Replace("[\"]", string.Empty).Replace("[]", string.Empty).ToUpper();
            _deleteInFile = arg == "TRUE";
        }
        void SetSkipLockedFile(string str)
        {
            string arg = GetParameterValue(str, "locked", true);
            // Skipping locked files stays on unless the value is "wait", in any case.
            _skipLockedFile = arg.ToLower() != "wait";
        }

        /// <summary>
        /// Returns an empty string if the current directory cannot be read, so relative paths then
        /// resolve to the filesystem root.
        /// </summary>
        private static string CurrentDirectory()
        {
            try
            {
                return System.IO.Directory.GetCurrentDirectory();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Removes the "/name=" prefix and every double quote. For example, "/log=\"C:\\a b.txt\""
        /// gives "C:\\a b.txt".
        /// </summary>
        static string GetParameterValue(string str, string parameter, bool valueToUpper)
        {
            str = str.Replace("/" + parameter + "=", string.Empty).Replace("\"", string.Empty);
            str = (valueToUpper ? str.ToUpper() : str);
            return str;
        }
        readonly string AppName = Properties.Resources.AppName;

        List<EngineSettings> engineSettings = new List<EngineSettings>();
        JobsDispatcher jobs = new JobsDispatcher();

        List<ErrorRecord> errors = new List<ErrorRecord>();
        #endregion 

        #region Implementation
        /// <summary>
        /// Order matters here: the registry supplies defaults, the client is built from them, and
        /// Parser runs last so that command-line switches override the stored profile and language.
        /// </summary>
        public PdfPrintHelper(string[] parameters)
        {
            // Sets the certificate check for the whole process, so HTTPS calls accept only
            // certificates with no SSL policy errors.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = RemoteCertValidation;
            using (RegistryKey rkApp = Registry.CurrentUser.CreateSubKey(Properties.Resources.RegistryKey + AppName))
            {
                ServiceUrl = rkApp.GetValue("ServiceURL", "https://localhost:8007/PDFPrintServiceCSSOAP") as string;
                User = rkApp.GetValue("user", "admin") as string;
                string encryptedPassword = rkApp.GetValue("password", "") as string;
                if (!String.IsNullOrEmpty(encryptedPassword))
                {
                    // A stored password is decrypted with StringCipher; with none stored, a fixed
                    // fallback password is used.
                    Password = StringCipher.Decrypt(encryptedPassword, "PASSPHRASE_PLACEHOLDER");
                }
                else
                {
                    Password = "PASSWORD_PLACEHOLDER";
                }
                // The defaults of 5 threads and a timeout of 120 apply when the registry has no
                // value.
                MaxThreads = Convert.ToInt32(rkApp.GetValue("MaxThreads", 5));
                ProcessingTimeout = Convert.ToInt32(rkApp.GetValue("ProcessingTimeout", 120));
                _userInterfaceLanguage = rkApp.GetValue("language", 0) as string; 
                _pdfPrintProfile = rkApp.GetValue("last-profile", string.Empty) as string; 
            }

            InitClient(ServiceUrl, User, Password);
            LogFilePath = "";//do not put in the registry
            _processSubfolders = false;
            _skipLockedFile = true;
            // Each recognised switch is routed to its setter; unrecognised arguments are ignored.
            Parser(parameters);
        }

        public void Start()
        {
            // Set again here so that a callback replaced since construction is put back before the
            // service calls.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = RemoteCertValidation;
            jobs.numThreads = MaxThreads;
            jobs.ProcessingTimeout = ProcessingTimeout;

            engineSettings.Clear();

            try
            {
                // If InitClient failed, client is null and this call throws. The catch below then
                // logs that as a connection failure.
                var seCollection = client.GetSettingsCollection();

                if (seCollection != null)
                {
                    foreach (EngineSettings es in seCollection)
                    {
                        engineSettings.Add(es);
                    }
                    // With no profile from the registry or the command line, the first profile the
                    // service returns becomes the default.
                    if (string.IsNullOrWhiteSpace(PdfPrintProfile) && engineSettings.Count > 0)  //get first profile
                    {
                        PdfPrintProfile = engineSettings[0].Name;
                    }
                    //if no source file given, display message in log and then stop CL process
                    if (string.IsNullOrWhiteSpace(SourceFilePath))
                    {
                        AddRecordToLog(1, "ERROR", "", "", PdfPrintProfile, Properties.Resources.ParameterSRC, Properties.Resources.CLStopped, "");
                        ExitStatusCode = -1;
                    }
                    //if no PdfPrintProfile given, display message in log and then stop CL process
                    else if (string.IsNullOrWhiteSpace(PdfPrintProfile))
                    {
                        AddRecordToLog(1, "ERROR", "", "", PdfPrintProfile, Properties.Resources.ParameterCONFIG, Properties.Resources.CLStopped, "");
                        ExitStatusCode = -1;
                    }
                    else
                    {
                        jobs.CreateJobs(SourceFilePath, ErrorsFolder, PdfPrintProfile, _processSubfolders, _deleteInFile, _skipLockedFile);
                        jobs.Start();
                        // The dispatcher's code is read right after jobs.Start returns, so it
                        // reflects the finished run.
                        ExitStatusCode = jobs.ExitStatusCode;
                    }
                }
                else
                {
                    AddRecordToLog(1, "ERROR", "", "", PdfPrintProfile, Properties.Resources.ConnectionFailed, Properties.Resources.CLStopped, "");
                    ExitStatusCode = -1;
                }
            }
            catch (Exception ex)
            {
                AddRecordToLog(1, "ERROR", "", "", PdfPrintProfile, Properties.Resources.ConnectionFailed + ". " + ex.Message, Properties.Resources.CLStopped, "");
                ExitStatusCode = -1;
            }

            // The log is written on every path through Start, errors included, as long as a path
            // was given.
            if (!string.IsNullOrWhiteSpace(LogFilePath)) SaveToLog();
        }
 
        /// <summary>
        /// Moves the dispatcher's entries into this instance's list, creates the log's folder if
        /// needed, and then appends to or creates the file.
        /// </summary>
        void SaveToLog()
        {
            lock (jobs.errors)
            {
                // The dispatcher's entries are added after this instance's own, so they come later
                // in the file. Each call adds them again.
                errors.AddRange(jobs.errors);
            }
            string path = System.IO.Path.GetDirectoryName(LogFilePath);
            if (!string.IsNullOrEmpty(path) && !System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            // An existing file is appended to, keeping earlier runs. A new file is created in the
            // branch below, where a write failure is swallowed and the run ends with no log.
            if (System.IO.File.Exists(LogFilePath))
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(
                            new System.IO.FileStream(LogFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write)))
                {
                    lock (errors)
                    {
                        foreach (ErrorRecord errorRecord in errors)
                        {
                            sw.WriteLine(errorRecord.FullDescription);
                        }
                    }
                    sw.Close();
                }
            }
            else
            {
                try
                {
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(
                                new System.IO.FileStream(LogFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write)))
                    {
                        lock (errors)
                        {
                            foreach (ErrorRecord errorRecord in errors)
                            {
                                sw.WriteLine(errorRecord.FullDescription);
                            }
                        }
                        sw.Close();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each argument is matched by a case-insensitive substring test in a fixed order, and the
        /// first match wins. "/src" is tested without "=", so any argument containing "/src" is
        /// taken as the source.
        /// </summary>
        void Parser(IList<string> parameters)
        {
            if (parameters.Count > 0)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    string arg = parameters[i];
                    if (arg.ToLower().Contains("/src"))
                    {
                        SourceFilePath = arg;
                    }
                    else if (arg.ToLower().Contains("/config="))
                    {
                        PdfPrintProfile = arg;
                    }
                    else if (arg.ToLower().Contains("/log="))
                    {
                        LogFilePath = arg;
                    }
                    else if (arg.ToLower().Contains("/lang="))
                    {
                        UserInterfaceLanguage = arg;
                    }
                    else if (arg.ToLower().Contains("/subfolders="))
                    {
                        SetProcessSubfolders(arg);
                    }
                    else if (arg.ToLower().Contains("/del="))
                    {
                        SetDeleteInFile(arg);
                    }
                    else if (arg.ToLower().Contains("/locked="))
                    {
                        SetSkipLockedFile(arg);
                    }
                    else if (arg.ToLower().Contains("/err="))
                    {
                        ErrorsFolder = arg;
                    }

                }
            }
        }
        #region client
        /// <summary>
        /// Chooses the SSL binding with user-name credentials unless both user name and password
        /// are empty. In that case the plain binding is used with no credentials. The endpoint
        /// address always comes from serviceUrl.
        /// </summary>
        void InitClient(string serviceUrl, string userName, string password)
        {
            try
            {
                if (client == null)
                {
                    string strBinding = "basicHttpBindingSSL_IWSTService2";
                    bool useAuth = true;

                    if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(password))
                    {
                        strBinding = "basicHttpBinding_IWSTService2";
                        useAuth = false; // disable authentication
                    }

                    bool enableProxy;
                    bool bypassProxyOnLocal;
                    string proxyAddress;
                    // This also changes the process-wide default web proxy before the client is
                    // built.
                    SetupProxy(out enableProxy, out proxyAddress, out bypassProxyOnLocal);

                    client = new WSTService2Client(strBinding);
                    client.Endpoint.Address = new System.ServiceModel.EndpointAddress(serviceUrl);

                    if (enableProxy == true)
                    {
                        try
                        {
                            // The proxy settings apply only to a BasicHttpBinding. Any error while
                            // setting them is ignored and the binding keeps its own settings.
                            var basicHttpBinding = (client.Endpoint.Binding as System.ServiceModel.BasicHttpBinding);
                            if (basicHttpBinding != null)
                            {
                                basicHttpBinding.UseDefaultWebProxy = false;
                                basicHttpBinding.ProxyAddress = new Uri(proxyAddress);
                                basicHttpBinding.BypassProxyOnLocal = bypassProxyOnLocal;
                            }
                        }
                        catch { }
                    }

                    if (useAuth == true)
                    {
                        client.ClientCredentials.UserName.UserName = userName;
                        client.ClientCredentials.UserName.Password = password;
                    }
                }
            }
            catch (Exception ex)
            {
                // Clearing the field lets a later call try again, and it makes Start report a
                // connection failure.
                client = null;
                MessageBox.Show("Initclient:" + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Holds the system default proxy as it was on first use, so turning the proxy off can
        /// restore it.
        /// </summary>
        static System.Net.IWebProxy _defaultWebProxy = null;

        void SetupProxy(out bool enabled, out string address, out bool bypass)
        {
            if (_defaultWebProxy == null)
            {
                _defaultWebProxy = System.Net.WebRequest.DefaultWebProxy;
            }

            bool useDefaultCredentials = false;
            address = "";
            enabled = false;
            bypass = false;
            string username = "";
            string password = "";

            // MainForm supplies the stored proxy settings and overwrites the defaults set just
            // above.
            MainForm.GetProxySettings(out enabled, out address, out useDefaultCredentials, out username, out password, out bypass);
            if (enabled == true)
            {
                System.Net.WebProxy proxy = new System.Net.WebProxy(address);
                proxy.BypassProxyOnLocal = bypass;
                proxy.UseDefaultCredentials = useDefaultCredentials;
                // Explicit credentials are attached only when default credentials are not used.
                if (useDefaultCredentials == false)
                {
                    proxy.Credentials = new System.Net.NetworkCredential(username, password);
                }
                System.Net.WebRequest.DefaultWebProxy = proxy;
            }
            else
            {
                System.Net.WebRequest.DefaultWebProxy = _defaultWebProxy;
            }
        }

        /// <summary>
        /// Accepts a server certificate only when SSL reports no policy errors.
        /// </summary>
        static bool RemoteCertValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        #endregion
        #endregion
    }
}
