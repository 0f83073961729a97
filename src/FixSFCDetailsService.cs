/*
 * Runs as a Windows service that scans the Windows folder once into a name-to-paths map and, after
 * the scan, drives three server-facing background loops plus a flag-file watcher, all started from
 * OnStart and stopped through one shared CancellationTokenSource. The check loop downloads
 * descriptions of corrupted files, grouped by GUID, into concurrentQNotFixedRes. The compare loop
 * takes each group and looks for a local file whose SHA-256 matches the expected hash, either at
 * the recorded path or among cached files of the same name. It then queues the matches for the
 * upload loop, which posts them and persists the lastMillis cursor. The loops coordinate through
 * shared fields rather than calls: bFileCached gates work until the scan ends, canTakeGuid keeps a
 * new GUID batch from being fetched while one is in flight, and curInterval and postFlag set the
 * check loop's pace and daily posting window.
 */
using NLog;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceProcess;

using FixSFCDetailsBase;
using FixSFCDetailsBase.FileScan;
using FixSFCDetailsBase.Manager;
using FixSFCDetailsBase.OsInfo;
using FixSFCDetailsBase.Response;
using FixSFCDetailsBase.Utils;

using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace FixSFCDetailsSvc {
    /// <summary>
    /// Windows service class that can also be run by another host through StartService and
    /// StopService.
    /// </summary>
    public class FixSFCDetailsService : ServiceBase
    {
        /// <summary>
        /// Set by the caller; when false, OnStart and OnStop skip the ServiceBase calls and a
        /// startup failure does not call Stop.
        /// </summary>
        public static bool RunningAsService { get; set; }

        #region ==Logger

        static readonly Logger log = LogManager.GetCurrentClassLogger();
        #endregion

        #region ==Service Hosts
        private static ServiceHost _ILiquesceHost;
        private static ServiceHost _ILiquesceHostCallBack;
        #endregion
        /// <summary>
        /// One Random instance supplies both the 5–59 second base poll interval and every daily
        /// post time drawn by randHSecond.
        /// </summary>
        private readonly Random randow = new Random();
        static private OSInfo osInfo = new OSInfo();
        private string curMainVersion = string.Empty;
        private string curSvcVersion = string.Empty;
        /// <summary>
        /// Maps a lower-cased file name to the long-form path of every file with that name under
        /// the Windows folder. cacheLocalSysFiles fills it, the compare loop reads it only after
        /// bFileCached is true, and OnStop clears it.
        /// </summary>
        private Dictionary<string, List<string>> localSysFilesDic = new Dictionary<string, List<string>>();
        /// <summary>
        /// Gate for the check and compare loops, which idle until it is true; if the scan throws,
        /// it stays false and those loops never get past the wait.
        /// </summary>
        private bool bFileCached = false;
        /// <summary>
        /// Filled with one CorruptedFiles group per GUID by checkNotFixedInfoAndIntoQueue on the
        /// check loop, and drained by compareAndSearchAsync.
        /// </summary>
        private ConcurrentQueue<CorruptedFiles> concurrentQNotFixedRes = new ConcurrentQueue<CorruptedFiles>();
        /// <summary>
        /// Each list's first entry is the per-GUID result file path, and uploadSrcAsync parses the
        /// GUID back out of it; the other entries are local source files whose hash matched.
        /// </summary>
        private ConcurrentQueue<List<string>> concurrentQUploadSrcFile = new ConcurrentQueue<List<string>>();

        /// <summary>
        /// Milliseconds; once curInterval reaches this, the check loop stops fetching work and only
        /// makes one test post per daily window.
        /// </summary>
        private const int THIRTY_MINIUTES = 1800000;    // 1000 * 60 * 30;
        /// <summary>
        /// Milliseconds; the check loop uses this wait after a GUID-list reply with code 1001 or
        /// 1005.
        /// </summary>
        private const int TEN_MINIUTES = 600000;        // 1000 * 60 * 10;
        /// <summary>
        /// Randomised in OnStart to 5000–59000 ms; curInterval falls back to it after a successful
        /// test post.
        /// </summary>
        private int minInterval = 5000;
        /// <summary>
        /// Sleep between check-loop passes, doubled after each null server reply. Example: from
        /// 5000 ms, nine doublings give 2,560,000 ms, which is at least THIRTY_MINIUTES, so the
        /// loop switches to test posts.
        /// </summary>
        private int curInterval = 5000;
        /// <summary>
        /// 0 lets the check loop fetch a new batch, and -1 is set once any per-GUID reply arrives.
        /// The upload loop sets it to 1 while uploading and returns it to 0 when its queue drains,
        /// and a batch with no 1003 reply also returns it to 0.
        /// </summary>
        private int canTakeGuid = 0;
        /// <summary>
        /// Cursor sent with each GUID-list request. It is loaded from settings at start and
        /// replaced by the server's reply, and it is saved back only when a batch has no 1003 reply
        /// or when an upload run ends with every post answered.
        /// </summary>
        private long lastMillis = 0;

        /// <summary>
        /// Its Token is passed to StartNew as the state object, which is why each loop casts obj to
        /// CancellationToken; each loop checks it once per pass, so it exits after that pass.
        /// OnStop cancels and disposes it, and OnStart replaces it.
        /// </summary>
        private CancellationTokenSource source = new CancellationTokenSource();
        /// <summary>
        /// Seconds since midnight at or after which the next test post may be made, in the same
        /// scale as curHSecond.
        /// </summary>
        private int hourSecond = -1;
        /// <summary>
        /// -1 until the first URL update; after that, 0, 1 and 2 select the morning (before 12),
        /// afternoon (12–17) and evening (18 onward) posting windows.
        /// </summary>
        private int postFlag = -1;
        /// <summary>
        /// Holds the first byte read from the flag file, or -1 if the file was empty. A value of 11
        /// makes the next fetch upload the not-fixed result file, and a 1014 reply sets it back to
        /// -1.
        /// </summary>
        private int uploadNotFixedInfoFlag = -1;

        private IContainer components = null;

        /// <summary>
        /// The unhandled-exception hook is attached before InitializeComponent so that any later
        /// crash in the process is logged; a failure to attach is logged if possible and then
        /// ignored.
        /// </summary>
        public FixSFCDetailsService() {
            try {
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(LogUnhandledException);
            }
            catch (Exception ex) {
                try {
                    log.FatalException("Failed to attach unhandled exception handler...", ex);
                }
                catch {
                    // just swallow AT THIS POINT, because we are finished anyway....
                }
            }
            log.Info("construct1");
            InitializeComponent();
        }

        /// <summary>
        /// Runs while the process is going down, so every logging failure is swallowed rather than
        /// raised from inside the handler.
        /// </summary>
        static void LogUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // just to be on the safe side...
            try {
                log.Fatal("Unhandled exception.\r\n{0}", e.ExceptionObject);

                // try to log the core details....
                Exception ex = e.ExceptionObject as Exception;
                if (ex != null) {
                    log.FatalException("Exception details", ex);
                }
                else {
                    log.Fatal("Unexpected exception.");
                }
            }
            catch {
                // no, we are definitely finished...
            }
        }
        /// <summary>
        /// Order matters here. Settings and versions are read first, the post time and interval are
        /// drawn next, and the token source and collections are rebuilt after a stop. Then the scan
        /// task and the four loops are started without waiting for each other; the loops that need
        /// the cache wait on bFileCached themselves. Any exception is logged to NLog and the event
        /// log, OnStop runs, Stop is called when hosted as a service, and the exception is
        /// rethrown.
        /// </summary>
        protected override void OnStart(string[] args) {
            try {
                log.Info("FixSFCDetailsService start");

                // Each argument is logged at error level; "-debug" in any letter case launches the
                // debugger.
                foreach (var arg in args) {
                    log.Error(arg);
                    switch (arg.ToUpper()) {
                        case "-DEBUG":
                            log.Info("Launching debugger.");
                            Debugger.Launch();
                            break;
                        default:
                            break;
                    }
                }

                if (RunningAsService) {
                    base.OnStart(args);
                }

                // Upgrade migrates previously saved user settings, and clearing and saving the
                // flag keeps this to a single run.
                if (Properties.Settings.Default.UpdateRequired) {
                    Properties.Settings.Default.Upgrade();
                    Properties.Settings.Default.UpdateRequired = false;
                    Properties.Settings.Default.Save();
                }

                curMainVersion = CommonUtil.FixMainVersion();
                curSvcVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                osInfo = OSInfoUtil.OSInfoForPost();

                #region  ==为每天的12小时随机设置一个Interval
                // The first post time is drawn from the current part of the day, and Next's upper
                // bound is exclusive, so 18–23 gives hours 18–22. Example: at 09:00,
                // randHSecond(8, 12) might give 10*3600 + 30*60 + 15 = 37815, which is 10:30:15. A
                // draw earlier than the current time is already satisfied.
                if (DateTime.Now.Hour >= 0 && DateTime.Now.Hour < 12) {
                    hourSecond = randHSecond(8, 12);
                }
                else if (DateTime.Now.Hour >= 12 && DateTime.Now.Hour < 18) {
                    hourSecond = randHSecond(12, 18);
                }
                else if (DateTime.Now.Hour >= 18) {
                    hourSecond = randHSecond(18, 23);
                }
                #endregion

                // Next(5, 60) returns 5–59, so this is 5000–59000 ms.
                minInterval = randow.Next(5, 60) * 1000;
                curInterval = minInterval;

                // OnStop cancels and disposes the source, so a restart needs a fresh one.
                if (source == null || source.IsCancellationRequested)
                    source = new CancellationTokenSource();

                if (concurrentQNotFixedRes == null)
                    concurrentQNotFixedRes = new ConcurrentQueue<CorruptedFiles>();

                if (concurrentQUploadSrcFile == null)
                    concurrentQUploadSrcFile = new ConcurrentQueue<List<string>>();

                if (localSysFilesDic == null)
                    localSysFilesDic = new Dictionary<string, List<string>>();

                // Cleared before the rescan so that the loops wait for the new cache.
                bFileCached = false;
                cacheLocalSysFiles();

                readNotFixedInfoFlagAsync();
                // Loaded before the check loop starts, because that loop sends lastMillis on its
                // first fetch.
                lastMillis = Properties.Settings.Default.LastMillis;
                checkNotFixedResAsync();

                compareAndSearchAsync();

                uploadSrcAsync();
            }
            catch (Exception ex) {
                log.ErrorException("FixSFCDetailsService startup error.", ex);
                EventLog.WriteEntry(ex.Message, EventLogEntryType.Error);
                OnStop();

                if (RunningAsService)
                    Stop();

                throw;
            }
        }
        /// <summary>
        /// Cancellation only flags the loops, and each one returns after finishing its current pass
        /// and sleep. Errors here are logged and swallowed so that the base call in finally still
        /// runs.
        /// </summary>
        protected override void OnStop() {
            try {
                try {
                    source.Cancel();
                    source.Dispose();
                    localSysFilesDic.Clear();
                    log.Info("FixSFCDetailsService stopped.");
                }
                catch (Exception ex) {
                    log.ErrorException("FixSFCDetailsService Shutdown error.", ex);
                }
            }
            finally {
                log.Info("base.OnStop()");
                if (RunningAsService)
                    base.OnStop();
            }
        }
        /// <summary>
        /// Lets a host that is not the service controller use the same start path.
        /// </summary>
        public void StartService(string[] args) {
            OnStart(args);
        }
        /// <summary>
        /// Lets such a host use the same stop path.
        /// </summary>
        public void StopService() {
            OnStop();
        }

        /// <summary>
        /// Runs on a background task. It resolves the Windows folder, falling back to the windir
        /// environment variable, scans it with FileScanner and groups long-form paths by
        /// lower-cased file name. Example: Kernel32.dll found in two folders yields the key
        /// "kernel32.dll" with both paths in its list.
        /// </summary>
        private void cacheLocalSysFiles() {
            Action<object> action = (obj) => {
                createDirs();

                try {
                    string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    if (string.IsNullOrEmpty(sysDir))
                        sysDir = Environment.GetEnvironmentVariable("windir");
                    IEnumerable<string> fileList = new FileScanner(sysDir).ScanFiles();
                    string fileName = string.Empty;
                    List<string> fileListDic = null;
                    string newPath = string.Empty;

                    foreach (string sysFilePath in fileList) {
                        // Lower-casing the key matches the ToLower lookup in the compare loop,
                        // whatever the case of the name on disk.
                        fileName = Path.GetFileName(sysFilePath).ToLower();
                        newPath = CommonUtil.ToLongPath(sysFilePath);
                        if (!localSysFilesDic.TryGetValue(fileName, out fileListDic)) {
                            fileListDic = new List<string>();
                            fileListDic.Add(newPath);
                            localSysFilesDic.Add(fileName, fileListDic);
                        }
                        else {
                            fileListDic.Add(newPath);
                            localSysFilesDic[fileName] = fileListDic;
                        }
                    }

                    // Set only after every path has been added, which releases the check and
                    // compare loops.
                    bFileCached = true;
                    log.Info("system file is cached.");
                }
                catch (Exception ex) {
                    log.ErrorException("Func cacheLocalSysFiles" + ex.Message, ex);
                }
            };
            Task.Factory.StartNew(action, source.Token);
        }

        private void createDirs() {
            CommonUtil.CreateDirs();
        }

        /// <summary>
        /// Every second this takes a global named mutex, waiting up to 120 s if another holder has
        /// it; the Global\ prefix makes the name visible across sessions. If the flag file exists,
        /// a second mutex is taken for up to 60 s, then the file's first byte is read into
        /// uploadNotFixedInfoFlag and the file is deleted. If that inner wait times out, the outer
        /// mutex is released and the pass starts over.
        /// </summary>
        private void readNotFixedInfoFlagAsync() {
            Action<object> action = (obj) => {
                CancellationToken ct = (CancellationToken)obj;

                string flagFile = SettingManager.FixedDetailsDir + "\\" + SettingManager.UploadNotFixedResFlagFile;

                while (true) {
                    bool createdNew;
                    // With initiallyOwned true, ownership is granted only when the mutex is newly
                    // created; otherwise WaitOne must acquire it.
                    using (Mutex mutex = new Mutex(true, @"Global\" + SettingManager.UploadNotFixedResMutex, out createdNew)) {  //为name加上前缀"Global\" on windows service
                        if (!createdNew) {
                            if (!mutex.WaitOne(120 * 1000))
                                continue;
                        }
                        if (File.Exists(flagFile)) {
                            log.Info("uploadNotFixedInfoFlag=" + uploadNotFixedInfoFlag);
                            /**
                             * 此锁是为了解决：FixUpgradeSvc与FixSFCDetailsSvc通过标识文件通信时两者所处的多次读写冲突。
                             */
                            bool createdNew2;
                            using (Mutex mutex2 = new Mutex(true, @"Global\" + SettingManager.UploadNotFixedResFlagFileMutex, out createdNew2)) {  //为name加上前缀"Global\" on windows service
                                if (!createdNew2) {
                                    if (!mutex2.WaitOne(1 * 60 * 1000)) {
                                        mutex.ReleaseMutex();
                                        continue;
                                    }
                                }
                                try {
                                    // FileShare.None keeps any other opener out during the read.
                                    // ReadByte returns -1 on an empty file, which leaves the flag
                                    // at its idle value.
                                    using (FileStream fileStream = File.Open(flagFile, FileMode.Open, FileAccess.Read, FileShare.None)) {
                                        uploadNotFixedInfoFlag = fileStream.ReadByte();
                                    }
                                    // Deleting the file consumes the flag so that the same value
                                    // is not read again on the next pass.
                                    File.Delete(flagFile);
                                }
                                catch (Exception ex) {
                                    log.ErrorException(ex.Message, ex);
                                }
                                finally {
                                    mutex2.ReleaseMutex();
                                }
                            }
                            log.Info("uploadNotFixedInfoFlag=" + uploadNotFixedInfoFlag);
                        }
                        mutex.ReleaseMutex();
                    }
                    if (ct.IsCancellationRequested) {
                        log.Info("Check Thread canceled.");
                        return;
                    }
                    Thread.Sleep(1000);
                }
            };
            Task.Factory.StartNew(action, source.Token);
        }

        /// <summary>
        /// Runs only after the first URL update and only while no server IP is known. It refreshes
        /// the URLs once per window and moves to the next window: 0 during 10–13 becomes 1, 1
        /// during 14–19 becomes 2, and 2 from 20 onward becomes 0. Example: with postFlag 0, a pass
        /// at 11:00 updates the URLs and sets 1, and a pass at 15:00 updates them again and sets 2.
        /// </summary>
        private void updateUrl3TimesPerOneDay() {
            if (postFlag > -1 && string.IsNullOrEmpty(SettingManager.UrlsData.ServerIP)) {
                switch (postFlag) {      // postFlag > -1
                    case 0:
                        if (DateTime.Now.Hour >= 10 && DateTime.Now.Hour < 14) {
                            UpdateManager.UpdateUrl(SettingManager.FixedDetailsDir, SettingManager.UrlsXmlName, ref SettingManager.UrlsData);
                            postFlag = 1;
                        }
                        break;
                    case 1:
                        if (DateTime.Now.Hour >= 14 && DateTime.Now.Hour < 20) {
                            UpdateManager.UpdateUrl(SettingManager.FixedDetailsDir, SettingManager.UrlsXmlName, ref SettingManager.UrlsData);
                            postFlag = 2;
                        }
                        break;
                    case 2:
                        if (DateTime.Now.Hour >= 20) {
                            UpdateManager.UpdateUrl(SettingManager.FixedDetailsDir, SettingManager.UrlsXmlName, ref SettingManager.UrlsData);
                            postFlag = 0;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        private void checkNotFixedResAsync() {
            Action<object> action = checkNotFixedRes;
            Task.Factory.StartNew(action, source.Token);
        }

        /// <summary>
        /// Main check loop, which sleeps curInterval between passes and idles until the cache is
        /// built. Each pass may refresh the URLs and then does one of two things once a server IP
        /// is known. In test mode (interval of thirty minutes or more) it sends a single test post,
        /// and success drops the interval back to minInterval. Otherwise, if no batch is in flight,
        /// it fetches and queues new work. Exceptions are logged and the loop continues.
        /// </summary>
        private void checkNotFixedRes(object obj) {
            CancellationToken ct = (CancellationToken)obj;
            int loopCount = 0;
            while (true) {
                if (!bFileCached) {
                    Thread.Sleep(curInterval);
                    continue;
                }
                try {
                    log.Debug("Current postFlag=" + postFlag);
                    updateUrl3TimesPerOneDay();

                    bool needUpdateUrl;
                    // The first pass always updates the URLs. After that, the passes with
                    // loopCount 12, 24 and 36 retry while there is still no server IP. Example:
                    // with minInterval at 5000 ms, pass 12 comes about a minute after start.
                    if (postFlag == -1) {
                        needUpdateUrl = true;
                    }
                    else {
                        needUpdateUrl = (loopCount == 12 || loopCount == 24 || loopCount == 36) &&
                            string.IsNullOrEmpty(SettingManager.UrlsData.ServerIP);
                    }

                    if (needUpdateUrl) {
                        UpdateManager.UpdateUrl(SettingManager.FixedDetailsDir, SettingManager.UrlsXmlName, ref SettingManager.UrlsData);
                        // The window is chosen from the current hour, so the first update sets
                        // postFlag to match the time of day.
                        if (DateTime.Now.Hour >= 0 && DateTime.Now.Hour < 12)
                            postFlag = 0;
                        else if (DateTime.Now.Hour >= 12 && DateTime.Now.Hour < 18)
                            postFlag = 1;
                        else if (DateTime.Now.Hour >= 18)
                            postFlag = 2;
                        log.Info("postFlag=-1 to postFlag=" + postFlag);
                    }

                    if (postFlag > -1 && !string.IsNullOrEmpty(SettingManager.UrlsData.ServerIP)) {
                        if (curInterval >= THIRTY_MINIUTES) {
                            FixMessage message = null;
                            switch (postFlag) {
                                case 0:
                                    // Posts once curHSecond reaches hourSecond, but only before
                                    // noon. Example: with hourSecond 37815, a pass at 10:31:00
                                    // (37860) posts. If the post fails, the next attempt moves to
                                    // the afternoon window with a new time drawn there.
                                    if (curHSecond() >= hourSecond && DateTime.Now.Hour < 12) {
                                        string url = NetUtil.ComposeUrl(NetUtil.TEST_SERVER_NORMAT);
                                        message = NetUtil.PostTestServerNormal(url);
                                        if (message != null) {
                                            // Success leaves test mode through the smaller
                                            // interval and clears canTakeGuid, so the next pass
                                            // fetches a batch.
                                            curInterval = minInterval;
                                            if (canTakeGuid != 0) canTakeGuid = 0;
                                        }
                                        else {
                                            hourSecond = randHSecond(12, 18);
                                            postFlag = 1;
                                        }
                                    }
                                    break;
                                case 1:
                                    if (curHSecond() >= hourSecond && DateTime.Now.Hour < 18) {
                                        string url = NetUtil.ComposeUrl(NetUtil.TEST_SERVER_NORMAT);
                                        message = NetUtil.PostTestServerNormal(url);
                                        if (message != null) {
                                            curInterval = minInterval;
                                            if (canTakeGuid != 0) canTakeGuid = 0;
                                        }
                                        else {
                                            // Next(18, 21) gives an evening post hour of 18–20.
                                            hourSecond = randHSecond(18, 21);
                                            postFlag = 2;
                                        }
                                    }
                                    break;
                                case 2:
                                    // The evening window has no upper hour, so any time at or
                                    // after hourSecond qualifies; a failure moves back to the
                                    // morning window.
                                    if (curHSecond() >= hourSecond) {
                                        string url = NetUtil.ComposeUrl(NetUtil.TEST_SERVER_NORMAT);
                                        message = NetUtil.PostTestServerNormal(url);
                                        if (message != null) {
                                            curInterval = minInterval;
                                            if (canTakeGuid != 0) canTakeGuid = 0;
                                        }
                                        else {
                                            postFlag = 0;
                                            hourSecond = randHSecond(8, 12);
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }
                            log.Debug("Into > 30 minutes");
                            if (message != null)
                                log.Debug("message.msg=" + message.Msg);
                        }
                        else if (canTakeGuid == 0) {
                            checkNotFixedInfoAndIntoQueue(ref curInterval, ref canTakeGuid, ref concurrentQNotFixedRes);
                        }
                        log.Debug("timer interval=" + curInterval);
                        log.Debug("hourSecond=" + hourSecond + ",time=" + dSecond2Time(hourSecond));
                    }
                    log.Debug("SettingManager.UrlsData.ServerIP=" + SettingManager.UrlsData.ServerIP);
                }
                catch (Exception ex) {
                    log.ErrorException("Func checkNotFixedResAsync" + ex.Message, ex);
                }

                if (ct.IsCancellationRequested) {
                    log.Info("Check Thread canceled.");
                    return;
                }
                Thread.Sleep(curInterval);
                // Wrapping at int.MaxValue keeps the increment from overflowing.
                if (loopCount == int.MaxValue) loopCount = 0;
                loopCount++;
            }
        }

        /// <summary>
        /// Makes three requests in order, and any null reply doubles curInterval and returns -1.
        /// First it posts OS info when none has been stored yet or the versions changed. Next it
        /// uploads the not-fixed file when the flag is 11. Last it requests the GUID list after
        /// lastMillis and fetches each GUID's file list into the queue. It returns 1 for codes
        /// 1001, 1005 and 1010, and -1 on an exception or an empty list; otherwise it returns the
        /// result of the last corruptedFileIntoQueue call.
        /// </summary>
        private int checkNotFixedInfoAndIntoQueue(ref int curInterval, ref int canTakeGuid, ref ConcurrentQueue<CorruptedFiles> concurrentQNotFixedRes) {
            int ret = -1;
            try {
                FixMessage message = null;
                string url = string.Empty;
                log.Info("Properties.Settings.Default.osInfoStored = " + Properties.Settings.Default.OsInfoStored);
                if ((Properties.Settings.Default.OsInfoStored == 0) || updated()) {
                    url = NetUtil.ComposeUrl(NetUtil.STORE_OS_INFO);
                    message = NetUtil.PostRequestStoreOsInfo(url, osInfo);
                    if (message == null) {
                        curInterval = curInterval * 2;
                        return -1;
                    }
                    // Only codes 1006 and 1009 mark the OS info as stored and record the versions
                    // it was stored for; any other reply leaves it to be posted again on the next
                    // fetch.
                    if (message.Code == 1006 || message.Code == 1009) {
                        Properties.Settings.Default.OsInfoStored = 1;
                        Properties.Settings.Default.LastMainVersion = curMainVersion;
                        Properties.Settings.Default.LastSvcVersion = curSvcVersion;
                        Properties.Settings.Default.Save();
                    }
                    log.Info("msg.Code=" + message.Code + ",msg.Msg=" + message.Msg + ",msg.extra=" + message.Extra);
                }
                log.Info("this.uploadNotFixedInfoFlag = " + uploadNotFixedInfoFlag);
                if (uploadNotFixedInfoFlag == 11) {
                    url = NetUtil.ComposeUrl(NetUtil.UPLOAD_NOT_FIXED_RES);
                    string filePath = SettingManager.NotFixedResDir + "\\" + SettingManager.NotFixedResFileNameTmp;
                    message = NetUtil.PostUploadFile(url, filePath, SettingManager.FixSvc);
                    if (message == null) {
                        curInterval = curInterval * 2;
                        return -1;
                    }
                    // Only code 1014 clears the flag, so any other reply sends the same file again
                    // next time.
                    if (message.Code == 1014) {
                        uploadNotFixedInfoFlag = -1;
                    }
                    log.Info("upload not-fixed-res, msg.Code=" + message.Code + ",msg.Msg=" + message.Msg + ",msg.extra=" + message.Extra);
                }
                url = NetUtil.ComposeUrl(NetUtil.TAKE_NOT_FIXED_GUID_LIST);
                message = NetUtil.PostRequestNotFixedGuidList(url, osInfo, lastMillis, Properties.Settings.Default.Size);
                if (message == null) {
                    curInterval = curInterval * 2;
                    return -1;
                }
                log.Debug("msg.Code=" + message.Code + ",msg.Msg=" + message.Msg + ",msg.extra=" + message.Extra);

                // These codes end the pass without reading Extra. 1001 and 1005 set a ten-minute
                // wait, and 1010 doubles the current one.
                if (message.Code == 1001 || message.Code == 1005) {
                    curInterval = TEN_MINIUTES;
                    return 1;
                }
                else if (message.Code == 1010) {
                    curInterval = curInterval * 2;
                    return 1;
                }

                bool isFixRes = false;
                CorruptedGuids corruptedGuids = JsonUtil.JsonDeserialize<CorruptedGuids>(message.Extra);
                // The new cursor is kept in memory here; it is saved only at the end of this
                // method or by the upload loop.
                lastMillis = corruptedGuids.LastMillis;

                foreach (string item in corruptedGuids.CorruptedGuidList) {
                    url = NetUtil.ComposeUrl(NetUtil.TAKE_NOT_FIXED_RES);
                    message = NetUtil.PostRequestNotFixedRes(url, osInfo, item);
                    if (message == null) {
                        continue;
                    }
                    // The first answered GUID sets canTakeGuid to -1, which stops further fetches
                    // until this batch or its uploads finish.
                    if (canTakeGuid == 0) {
                        canTakeGuid = -1;
                    }
                    // A 1003 reply marks the batch so that saving the cursor is left to the upload
                    // loop. A 1004 reply skips that GUID completely, and any other code has its
                    // Extra queued.
                    switch (message.Code) {   //处理一下SFC检测到错误保存的Id与云端已经确认修复的错误列表中的Id一致的修复错误
                        case 1003:
                            if (!isFixRes) isFixRes = !isFixRes;
                            break;
                        case 1004:
                            continue;
                        default:
                            break;
                    }
                    log.Debug("msg.Code=" + message.Code + ",msg.Msg=" + message.Msg + ",msg.extra=" + message.Extra);
                    ret = corruptedFileIntoQueue(message.Extra, ref concurrentQNotFixedRes);
                }
                // With no 1003 reply, the cursor is saved and fetching reopens at once; otherwise
                // both wait for the upload loop to drain its queue.
                if (!isFixRes) {
                    Properties.Settings.Default.LastMillis = lastMillis;
                    Properties.Settings.Default.Save();
                    canTakeGuid = 0;
                }
            }
            catch (Exception ex) {
                log.ErrorException("Func checkNotFixedInfoAndIntoQueue, " + ex.Message, ex);
            }
            return ret;
        }

        /// <summary>
        /// Compare loop. It takes each queued group, marks every file -1 with its own path as the
        /// source, and looks for a file whose Base64 SHA-256 equals the expected hash. It tries the
        /// recorded path first, then the same path on every drive when the path contains "program",
        /// and then every cached file with the same name. A match sets status 0. Each group becomes
        /// a per-GUID result file and an upload list.
        /// </summary>
        private void compareAndSearchAsync() {
            Action<object> action = (obj) => {
                CancellationToken ct = (CancellationToken)obj;
                CorruptedFiles corruptedFiles1, corruptedFiles2;
                corruptedFiles1 = default(CorruptedFiles);
                corruptedFiles2 = default(CorruptedFiles);
                // One result object is reused for every group, and its list is cleared at the
                // start of each pass.
                corruptedFiles2.fileInfoList = new List<CorruptedFile>();
                while (true) {
                    if (!bFileCached) {
                        Thread.Sleep(500);
                        continue;
                    }
                    if (!concurrentQNotFixedRes.TryDequeue(out corruptedFiles1)) {
                        Thread.Sleep(500);
                        continue;
                    }
                    try {
                        corruptedFiles2.fileInfoList.Clear();
                        corruptedFiles2.CorruptedGuid = corruptedFiles1.CorruptedGuid;
                        bool isFind = false;

                        for (int i = 0; i < corruptedFiles1.fileInfoList.Count; i++) {
                            // CorruptedFile is filled field by field after default(CorruptedFile)
                            // elsewhere, so it is a value type and this local is a copy; changes
                            // go only into the copy added to corruptedFiles2.
                            CorruptedFile corruptedFile = corruptedFiles1.fileInfoList[i];
                            corruptedFile.FixStatus = -1;
                            corruptedFile.SrcFullPath = corruptedFile.CorruptedFullPath;

                            bool retVal = File.Exists(corruptedFiles1.fileInfoList[i].CorruptedFullPath) &&
                                CommonUtil.CompareBase64Sha256(corruptedFiles1.fileInfoList[i].CorruptedFullPath,
                                corruptedFiles1.fileInfoList[i].SrcFileHash);
                            if (!retVal && corruptedFiles1.fileInfoList[i].CorruptedFullPath.ToLower().Contains("program")) {
                                DriveInfo[] dList = DriveInfo.GetDrives();
                                string file = string.Empty;
                                for (int j = 0; j < dList.Length; j++) {
                                    // The drive letter is swapped while the path after the first
                                    // colon is kept. Example: "C:\Program Files\A\b.dll" with
                                    // drives C:\ and D:\ tries "C:\Program Files\A\b.dll" and then
                                    // "D:\Program Files\A\b.dll", stopping at the first match.
                                    file = dList[j].Name.Substring(0, 1) + ":" + corruptedFiles1.fileInfoList[i].CorruptedFullPath.Substring(corruptedFiles1.fileInfoList[i].CorruptedFullPath.IndexOf(":") + 1);
                                    retVal = File.Exists(CommonUtil.ToLongPath(file)) && CommonUtil.CompareBase64Sha256(file, corruptedFiles1.fileInfoList[i].SrcFileHash);
                                    if (retVal) break;
                                }
                            }

                            if (retVal) {
                                corruptedFile.CorruptedFullPath = corruptedFiles1.fileInfoList[i].CorruptedFullPath;
                                corruptedFile.FileName = corruptedFiles1.fileInfoList[i].FileName;
                                corruptedFile.SrcFileHash = corruptedFiles1.fileInfoList[i].SrcFileHash;
                                corruptedFile.SrcFullPath = corruptedFiles1.fileInfoList[i].CorruptedFullPath;
                                corruptedFile.FixStatus = 0;
                                if (!isFind) isFind = !isFind;
                            }
                            else {
                                List<string> fListDic = new List<string>();
                                // Every cached path whose hash matches overwrites SrcFullPath, so
                                // the last match in the list is the one kept.
                                if (localSysFilesDic.TryGetValue(corruptedFiles1.fileInfoList[i].FileName.ToLower(), out fListDic)) {
                                    foreach (var srcFullPath in fListDic) {
                                        if (CommonUtil.CompareBase64Sha256(srcFullPath, corruptedFiles1.fileInfoList[i].SrcFileHash)) {
                                            corruptedFile.CorruptedFullPath = corruptedFiles1.fileInfoList[i].CorruptedFullPath;
                                            corruptedFile.FileName = corruptedFiles1.fileInfoList[i].FileName;
                                            corruptedFile.SrcFileHash = corruptedFiles1.fileInfoList[i].SrcFileHash;
                                            corruptedFile.SrcFullPath = srcFullPath;
                                            corruptedFile.FixStatus = 0;
                                            if (!isFind) isFind = !isFind;
                                        }
                                    }
                                }
                            }
                            corruptedFiles2.fileInfoList.Add(corruptedFile);
                        }

                        SettingManager.CorruptedGuid = corruptedFiles2.CorruptedGuid;
                        List<string> srcList = new List<string>();
                        // The result file path "<dir>\<guid>_<name>" goes first in the list, and
                        // only status-0 sources follow it. Every file, matched or not, is still
                        // written into the result file with its status.
                        if (corruptedFiles2.fileInfoList.Any()) {
                            // Older result files are rotated before this GUID's OS and file
                            // details are added.
                            RenameSrcFiledRes(corruptedFiles2.CorruptedGuid);
                            OSInfoUtil.AddOSInfo2SrcFileRes(corruptedFiles2.CorruptedGuid);
                            srcList.Add(SettingManager.SrcFileResDir + "\\" + corruptedFiles2.CorruptedGuid + "_" + SettingManager.SrcFileResName);
                            foreach (CorruptedFile cFile in corruptedFiles2.fileInfoList) {
                                if (cFile.FixStatus == 0)
                                    srcList.Add(cFile.SrcFullPath);
                                // The hash is passed twice, joined by "||".
                                OSInfoUtil.AddFileInfo2SrcFileRes(cFile.SrcFullPath, corruptedFiles2.CorruptedGuid, (cFile.SrcFileHash + "||" + cFile.SrcFileHash), cFile.FixStatus);
                            }
                            concurrentQUploadSrcFile.Enqueue(srcList);
                        }
                    }
                    catch (Exception ex) {
                        log.ErrorException("Func compareAndSearchAsync, " + ex.Message, ex);
                    }

                    if (ct.IsCancellationRequested)
                        return;

                    Thread.Sleep(500);
                }
            };
            Task.Factory.StartNew(action, source.Token);
        }

        /// <summary>
        /// Upload loop. It dequeues a list and takes the GUID from the first entry as the text
        /// after the last backslash and before the first underscore, so "...\abc_res.txt" gives
        /// "abc". It then posts the whole list. A null reply clears postOk, and every upload sets
        /// canTakeGuid to 1.
        /// </summary>
        private void uploadSrcAsync() {
            Action<object> action = (obj) => {
                CancellationToken ct = (CancellationToken)obj;
                List<string> srcList = null;
                bool postOk = true;
                while (true) {
                    try {
                        FixMessage message = null;
                        if (concurrentQUploadSrcFile.TryDequeue(out srcList)) {
                            string corruptedGuid = srcList.First();
                            corruptedGuid = corruptedGuid.Substring(corruptedGuid.LastIndexOf("\\") + 1).Split('_')[0];
                            log.Debug("corruptedGuid = " + corruptedGuid);
                            string url = NetUtil.ComposeUrl(NetUtil.UPLOAD_SRC_FILE);
                            message = NetUtil.PostUploadMultiFile(url, corruptedGuid, OSInfoUtil.OSInfoForPost(), srcList);
                            if (message == null && postOk) postOk = false;
                            if (canTakeGuid != 1) canTakeGuid = 1;
                        }
                        // When the queue drains after an upload run, fetching reopens. The cursor
                        // is saved only if every post in that run was answered, and postOk is then
                        // reset for the next run.
                        if (concurrentQUploadSrcFile.IsEmpty && canTakeGuid == 1) {
                            canTakeGuid = 0;
                            if (postOk) {
                                log.Debug("uploaded src file, message.Msg=" + message.Msg);
                                Properties.Settings.Default.LastMillis = lastMillis;
                                Properties.Settings.Default.Save();
                            }
                            postOk = true;
                        }
                    }
                    catch (Exception ex) {
                        log.ErrorException("Func uploadSrcAsync, " + ex.Message, ex);
                    }

                    if (ct.IsCancellationRequested)
                        return;

                    Thread.Sleep(500);
                }
            };
            Task.Factory.StartNew(action, source.Token);
        }

        /// <summary>
        /// Returns 1 for blank input or an empty list, 0 when the group is queued and -1 on any
        /// failure. The Base64-decoded text holds entries separated by "|||", each with name, path
        /// and hash separated by "||". The split is capped at three parts, so a hash may itself
        /// contain "||". Example: "a.dll||C:\x\a.dll||H1|||b.dll||C:\y\b.dll||H2" gives two
        /// entries. An entry with fewer than three fields throws and returns -1.
        /// </summary>
        private int corruptedFileIntoQueue(string jsonStr, ref ConcurrentQueue<CorruptedFiles> concurrentQ) {
            if (string.IsNullOrWhiteSpace(jsonStr)) return 1;
            int ret = 0;
            try {
                CorruptedFileOri corruptedFileOri = JsonUtil.JsonDeserialize<CorruptedFileOri>(jsonStr);
                CorruptedFile corruptedFile = default(CorruptedFile);
                CorruptedFiles corruptedFiles = default(CorruptedFiles);
                corruptedFiles.fileInfoList = new List<CorruptedFile>();
                corruptedFiles.CorruptedGuid = corruptedFileOri.CorruptedGuid;

                string fileList = EncodeUtil.fromBase64(corruptedFileOri.FileEncode64Str);
                string[] items = fileList.Split(new string[] { "|||" }, StringSplitOptions.None);
                for (int i = 0; i < items.Length; i++) {
                    string[] file = items[i].Split(new[] { "||" }, 3, StringSplitOptions.None);
                    corruptedFile.FileName = file[0];
                    corruptedFile.CorruptedFullPath = file[1];
                    corruptedFile.SrcFileHash = file[2];
                    corruptedFiles.fileInfoList.Add(corruptedFile);
                }
                if (!corruptedFiles.fileInfoList.Any()) return 1;
                if (!concurrentQ.Contains(corruptedFiles))
                    concurrentQ.Enqueue(corruptedFiles);
            }
            catch (Exception ex) {
                ret = -1;
                log.ErrorException("Func corruptedFileIntoQueue, " + ex.Message, ex);
            }
            return ret;
        }

        /// <summary>
        /// Rotates the result files in SrcFileResDir so the current GUID's file can start fresh.
        /// Names of the form "X.N.txt" are processed in descending order: an index at or above
        /// NotFixedResFileCount is deleted, and any other is copied to N+1. The current file is
        /// then copied to ".1.txt". Example: "g_r.txt", "g_r.2.txt" and "g_r.1.txt" sort as
        /// g_r.txt, g_r.2.txt, g_r.1.txt. The plain name has only two parts and is skipped, .2
        /// becomes .3 before .1 becomes .2, and each target is then free.
        /// </summary>
        private void RenameSrcFiledRes(string corruptedGuid) {
            bool isOk = false;
            string file = SettingManager.SrcFileResDir + "\\" + corruptedGuid + "_" + SettingManager.SrcFileResName;
            try {
                if (!Directory.Exists(SettingManager.SrcFileResDir))
                    Directory.CreateDirectory(SettingManager.SrcFileResDir);
                string[] files = Directory.GetFiles(SettingManager.SrcFileResDir);
                if (files.Length == 1) {
                    // With only one file in the folder, the current GUID's file becomes its
                    // ".1.txt" copy; File.Copy does not overwrite, and a copy that throws lands in
                    // the catch below.
                    File.Copy(file, file.Split('.')[0] + ".1.txt");
                    File.Delete(file);
                }
                else if (files.Length > 1) {
                    IOrderedEnumerable<string> orderedFiles = files.OrderByDescending(f => f);
                    foreach (var item in orderedFiles) {
                        string[] fileNameSplit = item.Split('.');
                        if (fileNameSplit.Length > 2) {
                            if (Convert.ToInt32(fileNameSplit[1]) >= SettingManager.NotFixedResFileCount) {
                                File.Delete(item);
                            }
                            else {
                                File.Copy(item, fileNameSplit[0] + "." + (Convert.ToInt32(fileNameSplit[1]) + 1) + ".txt");
                                File.Delete(item);
                            }
                        }
                    }
                    if (files.Length > 1) {
                        File.Copy(file, file.Split('.')[0] + ".1.txt");
                        File.Delete(file);
                    }
                }
                isOk = true;
            }
            catch (Exception ex) {
                log.ErrorException("Func RenameSrcFiledRes," + ex.Message, ex);
            }
            // After any failure, the current GUID's result file is removed if present; a failed
            // delete is only logged.
            if (!isOk && File.Exists(file)) {
                try {
                    File.Delete(file);
                }
                catch (Exception ex) {
                    log.ErrorException("Func RenameSrcFiledRes," + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Returns seconds since midnight with the hour in [beginH, endH - 1], the minute in 1–59
        /// and the second in 1–59. Example: randHSecond(8, 12) ranges from 28861 (08:01:01) to
        /// 43199 (11:59:59).
        /// </summary>
        private int randHSecond(int beginH, int endH) {
            return randow.Next(beginH, endH) * 3600 + randow.Next(1, 60) * 60 + randow.Next(1, 60);
        }

        /// <summary>
        /// Same scale as randHSecond, so the two can be compared directly; DateTime.Now is read
        /// once per field.
        /// </summary>
        private int curHSecond() {
            return DateTime.Now.Hour * 3600 + DateTime.Now.Minute * 60 + DateTime.Now.Second;
        }

        /// <summary>
        /// Formats without zero padding. Example: 37815 gives "10:30:15" and 36005 gives "10:0:5".
        /// </summary>
        private string dSecond2Time(int dSecond) {
            int hour = dSecond / 3600;
            int min = (dSecond - hour * 3600) / 60;
            int sec = dSecond - hour * 3600 - min * 60;
            return hour + ":" + min + ":" + sec;
        }

        /// <summary>
        /// True when either the main or the service version differs from the one saved with the
        /// last stored OS info, which forces the OS info to be posted again.
        /// </summary>
        private bool updated() {
            bool ret = false;
            if ((!curMainVersion.Equals(Properties.Settings.Default.LastMainVersion)) ||
                (!curSvcVersion.Equals(Properties.Settings.Default.LastSvcVersion))) {
                ret = true;
            }
            return ret;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name the service is registered under; called from the constructor.
        /// </summary>
        private void InitializeComponent() {
            this.ServiceName = "FixSFCDetailsService";
        }
    }
}
