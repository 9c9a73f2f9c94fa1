/*
 * Fetches a JSON update manifest on a BackgroundWorker and reads the entry for the running app's
 * name into NewestVer, NewestLink and NewestNote. It can then download the patch file from
 * NewestLink with a WebClient. Both phases write the shared Progress property for a bound progress
 * bar, and each reports its outcome through its own event carrying Success or Fail.
 * DownloadUpdatePatch reads NewestLink, so it depends on an earlier successful info fetch.
 */
using EvviVio.MVVM;
using EvviVio.MVVM.ViewModels;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Utility;

namespace LiveUpdate
{
    public enum DownloadVMResult
    {
        Success, Fail
    }

    public class UpdateInfoResult
    {
        public string UpdateInfoJson { get; set; }
        public bool IsSuccess { get; set; }
    }

    public class DownloadVM : ViewModelBase
    {
        #region Event

        public class DownloadEventArgs : EventArgs
        {
            /// <summary>
            /// Defaults to Success; each failure path overwrites it with Fail.
            /// </summary>
            public DownloadVMResult Result;
            public DownloadEventArgs() { Result = DownloadVMResult.Success; }
        };
        public event EventHandler<DownloadEventArgs> Event_Download_Info_Completed;
        public event EventHandler<DownloadEventArgs> Event_Download_Patch_Completed;

        #endregion

        #region Public Properties

        public string NewestVer { get; set; }
        /// <summary>
        /// The patch URL taken from the manifest's "link" value.
        /// </summary>
        public string NewestLink { get; set; }
        public string NewestNote { get; set; }        
        /// <summary>
        /// Shared by the info fetch and the patch download; setting it notifies bound controls.
        /// </summary>
        public double Progress 
        {
            get => _progress;
            set { _progress = value; OnPropertyChanged(nameof(Progress)); }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Path under HKEY_CURRENT_USER where an update-server host override is read.
        /// </summary>
        public const string REG_KEY_PATH = "Software\\DALTANIA\\LiveUpdate";

        private BackgroundWorker _bwUpdateInfo = new BackgroundWorker();

        private WebClient _dlPatch = new WebClient();

        private double _progress = 0.0;
        /// <summary>
        /// Holds the manifest text as it arrives in chunks; concatenating onto null in C# yields
        /// just the new chunk.
        /// </summary>
        private string? _appUpdateJson = null;

        #endregion

        #region Method

        public void DownloadUpdateInfo()
        {
            // Cancellation support must be enabled, or CancelAsync would throw.
            _bwUpdateInfo.WorkerSupportsCancellation = true;
            _bwUpdateInfo.DoWork += DoDownloadUpdateInfo;
            _bwUpdateInfo.RunWorkerCompleted += AfterDownloadUpdateInfo;
            // DoWork runs on a thread-pool thread; RunWorkerCompleted runs afterwards with the
            // result.
            _bwUpdateInfo.RunWorkerAsync();
        }

        public void CancelDownloadUpdateInfo()
        {            
            if (_bwUpdateInfo.IsBusy)
                _bwUpdateInfo.CancelAsync();            
        }

        public void DownloadUpdatePatch(string patchFileName)
        {
            // Resets the bar so the patch download starts from zero after the info fetch.
            Progress = 0;
            _dlPatch.DownloadFileCompleted += DownloadPatchCompleted;
            _dlPatch.DownloadProgressChanged += DownloadPatchProgressChanged;
            var url = new Uri(NewestLink);
            if (url.Scheme != Uri.UriSchemeHttps)     // the patch is run: take it over HTTPS only
            {
                // A rejected link is reported as Fail through the same event a finished download
                // uses.
                Event_Download_Patch_Completed.Invoke(this, new DownloadEventArgs { Result = DownloadVMResult.Fail });
                return;
            }
            // Writes to patchFileName; completion and progress come back through the two handlers
            // subscribed above.
            _dlPatch.DownloadFileAsync(url, patchFileName);
        }

        public void CancelDownloadUpdatePatch()
        {            
            if (_dlPatch.IsBusy)
                _dlPatch.CancelAsync();    
        }
        #endregion

        #region Private Method
        
        private void DoDownloadUpdateInfo(object sender, DoWorkEventArgs e)
        {
            // Either the registry-configured host or the built-in default URL.
            var updateInfo_Path = Get_Server_Path();            
            WebResponse? response = null;
            Stream? resStream = null;            
            StreamReader? streamReader = null;
            UpdateInfoResult updateInfoResult = new UpdateInfoResult();
            
            try
            {
                WebRequest request = WebRequest.Create(updateInfo_Path);
                // A null proxy sends the request directly instead of through the system proxy.
                request.Proxy = null;
                response = request.GetResponse();
                resStream = response.GetResponseStream();                
                streamReader = new StreamReader(resStream);

                double downloadSize = 0.0;

                // Reads up to 1024 characters per pass until Read returns 0, checking for
                // cancellation before each read.
                do
                {
                    Thread.Sleep(100);      // Debug: Part of Code for Test Cancel
                    if (_bwUpdateInfo.CancellationPending)
                    {
                        updateInfoResult.IsSuccess = false;
                        // Setting e.Cancel makes RunWorkerCompleted see Cancelled and return
                        // early.
                        e.Cancel = true;
                        break;
                    }

                    char[] chData = new char[1024];
                    downloadSize = streamReader.Read(chData, 0, 1024);
                    _appUpdateJson += new string(chData, 0, (int)downloadSize);
                    // For example, with a 4096-byte single-byte body, each full 1024-character
                    // read adds 25, giving 100 at the end.
                    Progress += downloadSize / response.ContentLength * 100;
                }
                while (downloadSize > 0);

                updateInfoResult.IsSuccess = true;
            }
            catch(Exception)
            {
                // Any request or read exception marks failure; text read so far stays in
                // _appUpdateJson.
                updateInfoResult.IsSuccess = false;
            }
            finally
            {
                if(resStream != null) resStream.Close();
                if(response != null) response.Close();
                if(streamReader != null) streamReader.Close();
            }

            // Null when nothing was read; otherwise the accumulated text is passed on.
            updateInfoResult.UpdateInfoJson = _appUpdateJson == null ? null : string.Copy(_appUpdateJson);
            // Handed to AfterDownloadUpdateInfo through RunWorkerCompletedEventArgs.Result.
            e.Result = updateInfoResult;
        }

        private void AfterDownloadUpdateInfo(object sender, RunWorkerCompletedEventArgs e)
        {
            DownloadEventArgs args = new DownloadEventArgs();

            if (e.Cancelled)
                return;

            // The "as" cast yields null when the result is not an UpdateInfoResult.
            UpdateInfoResult updateInfo = e.Result as UpdateInfoResult;

            int waitForResponing = 0;
            while(updateInfo == null)
            {
                Thread.Sleep(200);
                if (++waitForResponing > 20)
                    break;
            }

            if(updateInfo != null)
            {
                // A failed fetch is reported as Fail before any parsing is tried.
                if (!updateInfo.IsSuccess)
                {
                    args.Result = DownloadVMResult.Fail;
                    Event_Download_Info_Completed.Invoke(sender, args);
                    return;
                }
            }
            else
            {
                args.Result = DownloadVMResult.Fail;
                return;
            }

            try
            {
                // Convert json data to Newtonsoft.Json.Linq.JObject
                dynamic jsonData = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(updateInfo.UpdateInfoJson);

                // Get downlaod data by application name
                var data = TryGetValue(jsonData, (App.Current as App).argName);

                // Grab data we need
                this.NewestVer = Convert.ToString(TryGetValue(data, "version"));
                // Read later by DownloadUpdatePatch as the download address.
                this.NewestLink = Convert.ToString(TryGetValue(data, "link"));

                // release_note must be a JSON array; any other shape leaves the note empty.
                Newtonsoft.Json.Linq.JArray? jArray = TryGetValue(data, "release_note") as JArray;

                NewestNote = "";
                if (jArray != null)
                {                    
                    for (int i = 0; i < jArray.Count; ++i)
                    {
                        // For example, ["Fix A","Fix B"] gives "Fix A\nFix B\n".
                        NewestNote += jArray[i]?.ToString() + "\n";
                    }
                }
                args.Result = DownloadVMResult.Success;
            }
            catch (Exception)
            {
                // Malformed JSON or an unexpected structure ends here and is reported as Fail.
                args.Result = DownloadVMResult.Fail;
            }

            // A single event reports both successful parsing and parse failure.
            Event_Download_Info_Completed.Invoke(sender, args);
        }

        #endregion

        #region File Download Event

        void DownloadPatchProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // WebClient reports a 0–100 percentage, so it replaces Progress rather than adding to
            // it.
            this.Progress = e.ProgressPercentage;
        }
       
        void DownloadPatchCompleted(object sender, AsyncCompletedEventArgs e)
        {
            DownloadEventArgs args = new DownloadEventArgs();

            // Errors and cancellations are both reported as Fail.
            if(e.Error != null || e.Cancelled)
            {
                args.Result = DownloadVMResult.Fail;
                Event_Download_Patch_Completed.Invoke(sender, args);
                return;
            }

            args.Result = DownloadVMResult.Success;
            Event_Download_Patch_Completed.Invoke(sender, args);
        }

        string Get_Server_Path()
        {
            var updateServer_SubKey = Registry.CurrentUser.CreateSubKey(REG_KEY_PATH);
            string updateInfoPath = null;

            if (updateServer_SubKey != null)
            {
                var serverPath = (string)updateServer_SubKey.GetValue("RD_LiveUpdate_Server");
                if(serverPath != null)
                    updateInfoPath = String.Format("https://{0}/{1}", serverPath, "update_app_win.json");
                else
                    updateInfoPath = "https://update.daltania.com/update_app_win.json";
            }
            updateServer_SubKey.Close();

            return updateInfoPath;
        }

        #endregion
        #region Private Method Utility

        /// <summary>
        /// Indexes a dynamic JSON object or dictionary by key. A null value, a missing key or any
        /// exception while indexing returns defaultValue, so callers get null instead of an
        /// exception for absent fields.
        /// </summary>
        private dynamic TryGetValue(dynamic jsonData, string key, dynamic? defaultValue = null)
        {
            dynamic? value = null;
            try
            {
                value = jsonData[key];
                if (value == null) value = defaultValue;                
            }
            catch(Exception)
            {
                return defaultValue;
            }
            return value;
        }

        #endregion
    }
}
