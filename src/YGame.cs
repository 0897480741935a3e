/*
 * Downloads game resource files in the background and applies a smaller update package, all
 * fetched as byte ranges of large package files over HTTP. Init stores the URLs and directories
 * and calls BeginInit, which fetches package info and resource lists and sorts each entry into a
 * queue. It also records versions and file lists next to the save directories. After IsInit turns
 * true, Update is polled (or run by StartTask) to start downloads, and SetJGStep moves a shared
 * JG_STEP value through the enum range that decides what Update does. Finished downloads report
 * through callbacks that drain the shared fail queue, requeue entries for retry, refresh progress
 * and decrement the in-flight counter nOfDL.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TaldeRia {
    public sealed class YGame {
        public YGame() { }
        /// <summary>
        /// Single shared instance used by callers; the public constructor still allows other
        /// instances, each with its own queues and state.
        /// </summary>
        public static YGame Inst {
            get;
            private set;
        } = new YGame();
        private string _localBgDLPkgInfo = "bgPkgInfo.txt";
        private string _localDLResInfo = "bgDLResInfo.txt";
        private string _lastDLPkgResVersionFile = "lastDLVersion.txt";
        public string CurrentResVersion {
            get;
            private set;
        } = string.Empty;

        private string mPkgInfoUrl;
        private string mPkgResSaveDir;
        /// <summary>
        /// The three bookkeeping files live in the parent of the save directory, so deleting the
        /// save directory (as ReInit does) leaves them in place.
        /// </summary>
        private string localBgDLPkgInfo {
            get { return mPkgResSaveDir + "/../" + _localBgDLPkgInfo; }
        }
        private string LocalBgDlResInfo {
            get { return mPkgResSaveDir + "/../" + _localDLResInfo; }
        }
        private string LastDLPkgResVersionFile {
            get { return mPkgResSaveDir + "/../" + _lastDLPkgResVersionFile; }
        }
        /// <summary>
        /// Current phase. Update, IsInUpdate, IsFinish, IsPause and IsInDL all read this value, so
        /// the order of SetJGStep calls drives the whole download flow.
        /// </summary>
        private JG_STEP mJGCurStep = JG_STEP.None;
        public JG_STEP GetStep() {
            return mJGCurStep;
        }
        public bool IsInit { get; private set; } = false;
        public bool IsFinish {
            get { return mJGCurStep == JG_STEP.BgDownloadFinish; }
        }
        public bool IsPause {
            get { return mJGCurStep == JG_STEP.PauseBgDownload; }
        }
        public bool IsInDL {
            get { return mJGCurStep == JG_STEP.StartBgDL; }
        }
        /// <summary>
        /// Downloads in flight, changed with Interlocked because completion callbacks run on other
        /// threads than Update.
        /// </summary>
        private int nOfDL = 0;
        /// <summary>
        /// Concurrency cap: while any priority (on-demand or retry) entry waits, crazyTask is used,
        /// otherwise slientTask, so the limit rises while urgent files are pending.
        /// </summary>
        private int maxDL {
            get {
                return mPriorityQueue.Count > 0 ? mPkInfo.crazyTask : mPkInfo.slientTask;
            }
        }

        /// <summary>
        /// Every resource of the whole package keyed by file name; progress is measured against its
        /// count.
        /// </summary>
        private ConcurrentDictionary<string, DLResInfo> mDict;
        private ConcurrentQueue<DLResInfo> mDLQueue;
        private ConcurrentQueue<DLResInfo> mDLFailQueue;
        private ConcurrentQueue<DLResInfo> mPriorityQueue;
        /// <summary>
        /// Entries currently downloading, so RuntimeDL does not queue a file that is already in
        /// flight.
        /// </summary>
        private ConcurrentDictionary<string, DLResInfo> mInDLDict;
        private PkgInfo mPkInfo;
        #region normal 
        private event Action<float> OnProgressChangeEvent;
        private event Action<JG_STEP> OnJGStepChangeEvent;
        public void RegProgressChangeEvent(Action<float> act, bool isRegister) {
            if (isRegister) {
                OnProgressChangeEvent += act;
            }else {
                OnProgressChangeEvent -= act;
            }
        }
        public void RegStepChangeEvent(Action<JG_STEP> act, bool isRegister) {
            if (isRegister) {
                OnJGStepChangeEvent += act;
            }else {
                OnJGStepChangeEvent -= act;
            }
        }

        /// <summary>
        /// Handlers run synchronously on whichever thread changes the step, which can be a
        /// thread-pool thread during init or a download callback.
        /// </summary>
        private void SetJGStep(JG_STEP step) {
            mJGCurStep = step;
            if (OnJGStepChangeEvent != null) {
                OnJGStepChangeEvent(step);
            }
        }

        #region

        //清空pkg下载，注意，里面包含bg数据特使，使用前检查
        internal void ReInit() {
            // Deletes every downloaded whole-package file, then BeginInit rebuilds all queues from
            // the server lists.
            if (Directory.Exists(mPkgResSaveDir)) {
                Directory.Delete(mPkgResSaveDir, true);
            }

            // IsInit must be false, otherwise BeginInit skips the whole fetch-and-compare block.
            IsInit = false;
            mJGCurStep = JG_STEP.None;

            BeginInit();
        }
        #endregion 重置状态，安装完包后进来使用

        private string GetAssetPath(string fileName) {
            return mPkgResSaveDir + "/" + fileName;
        }

        /// <summary>
        /// True once GetProgress reaches 1, i.e. no entry is queued, failed, in flight or
        /// prioritized.
        /// </summary>
        public bool IsDLFinish() {
            if (!IsInit) return false;

            return GetProgress() - 1 >= 0;
        }

        public float GetProgress() {
            if (!IsInit) return 0;

            // Finished entries are not counted directly; they are everything not waiting anywhere.
            // Example: 10 entries, 3 queued, 1 failed, 2 in flight, 0 priority gives 4/10 = 0.4.
            // Files marked EXISTS are never queued, so they count as done from the start.
            if (mDict.Count > 0) {
                int curFinish = mDict.Count - mDLQueue.Count - mDLFailQueue.Count - mInDLDict.Count - mPriorityQueue.Count;
                return curFinish * 1.0f / mDict.Count;
            }else {
                // With no entries (for example no newer whole package) there is nothing to
                // download, so progress is complete.
                return 1;
            }
        }

        private void SyncProgress() {
            SyncProgress(GetProgress());
        }

        private void SyncProgress(float progress) {
            if (OnProgressChangeEvent != null) {
                OnProgressChangeEvent(progress);
            }
        }

        private async Task<PkgInfo> GetWholePkgInfo(string pkgUrl) {
            SetJGStep(JG_STEP.GetWholePkgInfo);
            PkgInfo pkInfo = null;
            // nCnt becomes 2, 1, 0 and -1 on successive passes, so an exception is rethrown only
            // on the fourth failed attempt; earlier failures loop and try again.
            int nCnt = 3;
            while (pkInfo == null) {
                nCnt -= 1;
                try {
                    using (var client = new HttpClient {
                        Timeout = TimeSpan.FromSeconds(5),
                    })
                    using (var response = await client.GetAsync(pkgUrl)) {
                        // Throws for non-success codes, sending that attempt into the catch block
                        // as a counted failure.
                        response.EnsureSuccessStatusCode();
                        string content = await response.Content.ReadAsStringAsync();
                        if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                            pkInfo = LitJson.JsonMapper.ToObject<PkgInfo>(content);
                        }else {
                            LogUtil.Error(string.Format("{0}, {1}", response.StatusCode, pkgUrl));
                        }
                    }
                }catch(Exception e) {
                    LogUtil.Error("GetNorPkgInfo " + pkgUrl + ", " + e.Message);
                    if (nCnt < 0) {
                        throw e;
                    }
                }
            }
            return pkInfo;
        }

        private async Task<DLResInfo[]> GetPkgResInfo(UpdatePkgInfo pkInfo) {
            SetJGStep(JG_STEP.GetNorResLst);
            DLResInfo[] resInfoLst = null;
            int nCnt = 3;
            while (resInfoLst == null) {
                nCnt -= 1;
                try {
                    using (var client = new HttpClient {
                        Timeout = TimeSpan.FromSeconds(5),
                    }) {
                        // HTTP ranges are inclusive, so the last byte is offset + size - 1.
                        // Example: offset 100, size 50 requests bytes 100-149.
                        client.DefaultRequestHeaders.Range = new RangeHeaderValue(pkInfo.offset, pkInfo.offset + pkInfo.size - 1);
                        using (var response = await client.GetAsync(pkInfo.pkgUrl)) {
                            response.EnsureSuccessStatusCode();
                            byte[] responseBody = await response.Content.ReadAsByteArrayAsync();
                            // 处理可能的206状态码（部分内容） 
                            if (response.StatusCode == System.Net.HttpStatusCode.PartialContent || response.StatusCode == System.Net.HttpStatusCode.OK) {
                                string content = Encoding.UTF8.GetString(responseBody);
                                DLResInfo[] resLst = LitJson.JsonMapper.ToObject<DLResInfo[]>(content);
                                // Runs before the list is accepted, so a bad name throws inside
                                // the try and is retried like a network error until the attempts
                                // run out.
                                CheckResNames(resLst);
                                resInfoLst = resLst;
                            }
                            else {
                                // 处理错误状态码 
                                LogUtil.Error(string.Format("{0}, {1}", response.StatusCode, mPkInfo.pkgUrl));
                            }
                        }
                    }
                } catch (Exception e) {
                    LogUtil.Error("GetPkgResInfo " + pkInfo.pkgUrl + ", " + e.Message);
                    if (nCnt < 0) {
                        throw e;
                    }
                }
            }
            return resInfoLst;
        }

        /// <summary>
        /// Every name must resolve inside all three directories it may be written to; one name
        /// escaping any of them, such as one containing "..", rejects the whole list.
        /// </summary>
        private void CheckResNames(DLResInfo[] resLst) {
            if (resLst == null) return;
            foreach (DLResInfo res in resLst) {
                if (res == null) continue;
                if (!IsInDir(mPkgResSaveDir, res.fn) || !IsInDir(mUpdateResSaveDir, res.fn) || !IsInDir(mUpdateResSaveDirTmp, res.fn)) {
                    throw new InvalidDataException("invalid resource name: " + res.fn);
                }
            }
        }

        private static bool IsInDir(string dir, string fileName) {
            // GetFullPath collapses "." and ".." segments, so the prefix test is done on the real
            // target. The trailing separator stops a sibling such as "dir2" from matching "dir".
            string baseDir = Path.GetFullPath(dir + "/");
            string fullPath = Path.GetFullPath(dir + "/" + fileName);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// async void: the caller gets control back at the first await, so the completion callback
        /// is the only signal that the download ended. It runs on every path through the finally
        /// block.
        /// </summary>
        private async void DownOneRes(string fileName, Action<DLResInfo, bool> dlFinish) {
            // The entry must be in mDict; the indexer throws for an unknown name, and this happens
            // before the try, so no callback follows.
            DLResInfo info = mDict[fileName];
            try {
                // Registering as in flight before the request keeps GetProgress and RuntimeDL from
                // treating the entry as idle.
                mInDLDict.TryAdd(info.fn, info);
                info.Status = DL_FILE_STATUS.IN_DL;
                using (var client = new HttpClient {
                    Timeout = TimeSpan.FromSeconds(5),
                })
                {
                    info.CacheClient(client);
                    client.DefaultRequestHeaders.Range = new RangeHeaderValue(info.offset, info.offset + info.size - 1);
                    using (var response = await client.GetAsync(mPkInfo.pkgUrl)) {
                        info.result = response.StatusCode;
                        response.EnsureSuccessStatusCode();

                        var contentStream = await response.Content.ReadAsStreamAsync();

                        bool IsSuccess = false;
                        // 处理可能的206状态码（部分内容）  
                        if (response.StatusCode == System.Net.HttpStatusCode.OK ||
                            response.StatusCode == System.Net.HttpStatusCode.PartialContent) {
                            // 处理成功的响应  
                            if (mPkInfo.useMd5) {
                                // Hashing reads the stream to its end, which is why its position
                                // is reset to 0 before copying to disk.
                                string md5 = HashUtil.GetMD5Hash(contentStream);
                                IsSuccess = info.md == md5;
                            } else {
                                IsSuccess = true;
                            }
                        }
                        // 注意：这里的responseBody可能是整个文件，也可能是文件的一部分  

                        if (IsSuccess) {
                            string newFilePath = GetAssetPath(fileName);
                            using (FileStream fileStream = File.Create(newFilePath)) {
                                // Resetting the position depends on the response stream being
                                // seekable.
                                contentStream.Position = fileStream.Position = 0;
                                contentStream.CopyTo(fileStream);
                                contentStream.Flush();
                            }
                        } else {
                            // A hash mismatch writes nothing and marks MD5ERR; the entry waits in
                            // the fail queue until the next completion callback moves it to the
                            // priority queue for retry.
                            mDLFailQueue.Enqueue(info);
                        }
                        info.Status = IsSuccess ? DL_FILE_STATUS.SUCCESS : DL_FILE_STATUS.MD5ERR;
                    }
                }
            } catch (Exception e) {
                LogUtil.Error("DownOneRes " + mPkInfo.pkgUrl + " " + fileName + " " + e + " ");
                // Any exception, including an HTTP error from EnsureSuccessStatusCode, marks the
                // entry failed and removes a partially written file so it is not later taken as
                // existing.
                info.Status = DL_FILE_STATUS.DL_FAILD;
                mDLFailQueue.Enqueue(info);
                string newFilePath = GetAssetPath(fileName);
                if (File.Exists(newFilePath)) {
                    File.Delete(newFilePath);
                }
            }finally {
                info.CacheClient(null);
                if (dlFinish != null) {
                    // Success is decided by the entry's status, set above as SUCCESS only when the
                    // data was written.
                    dlFinish(info, info.IsDLSuccess());
                }
            }
        }

        private void OnDLFinish() {
            SetJGStep(JG_STEP.BgDownloadFinish);
            // Persisting the package info marks the whole package as fully downloaded; BeginInit
            // later takes the upgrade branch because this file exists.
            SaveBgDLPkgInfo();
        }

        #endregion

        #region  BgDLPkgInfo
        /// <summary>
        /// Writes the package info and the full resource list, with their md values, so the next
        /// upgrade can compare per file without hashing the disk.
        /// </summary>
        private void SaveBgDLPkgInfo() {
            try {
                string path = localBgDLPkgInfo;
                string content = LitJson.JsonMapper.ToJson(mPkInfo);
                if (File.Exists(path)) {
                    File.Delete(path);
                }
                File.WriteAllText(path, content);

                DLResInfo[] ResLst = mDict.Values.ToArray();
                content = LitJson.JsonMapper.ToJson(ResLst);

                path = LocalBgDlResInfo;
                if (File.Exists(path)) {
                    File.Delete(path);
                }
                File.WriteAllText(path, content);

                // The version marker belongs to an unfinished first download, so it is removed
                // once that download is recorded as complete.
                DelLastPkgDLVersion();
            }catch(Exception) {
                // If either write fails, both files are removed so a later init falls back to the
                // first-download branch.
                File.Delete(localBgDLPkgInfo);
                File.Delete(LocalBgDlResInfo);
            }
        }

        private PkgInfo GetLocalBgDlPkgInfo() {
            PkgInfo pkInfo = null;
            if (File.Exists(localBgDLPkgInfo)) {
                string content = File.ReadAllText(localBgDLPkgInfo);
                pkInfo = LitJson.JsonMapper.ToObject<PkgInfo>(content);
            }

            return pkInfo;
        }

        private string GetLastPkgDLVersion() {
            // Default when no marker exists; it is unlikely to equal a real package version, so
            // the first-download branch then hashes every existing file.
            string resVer = "1.0.0.0";
            if (File.Exists(LastDLPkgResVersionFile)) {
                string[] resVerInfo = File.ReadAllText(LastDLPkgResVersionFile).Split('\n');
                // Only the first line is used; trimming CR handles files saved with CRLF endings.
                resVer = resVerInfo[0].Trim('\n').Trim('\r');
            }
            return resVer;
        }

        /// <summary>
        /// Records the version whose first download has started. If the process restarts
        /// mid-download, files already on disk for the same version are trusted without hashing.
        /// </summary>
        private void SetLastPkgDLVersion(string resVer) {
            if (File.Exists(LastDLPkgResVersionFile))
                File.Delete(LastDLPkgResVersionFile);
            File.WriteAllText(LastDLPkgResVersionFile, resVer);
        }

        private void DelLastPkgDLVersion() {
            if (File.Exists(LastDLPkgResVersionFile))
                File.Delete(LastDLPkgResVersionFile);
        }

        private DLResInfo[] GetLocalBgDLResLst() {
            DLResInfo[] ResLst = null;
            if (File.Exists(LocalBgDlResInfo)) {
                string content = File.ReadAllText(LocalBgDlResInfo);
                ResLst = LitJson.JsonMapper.ToObject<DLResInfo[]>(content);
            }
            return ResLst;
        }
        #endregion

        /// <summary>
        /// A null array gives an empty dictionary; duplicate names keep the last entry.
        /// </summary>
        private Dictionary<string, DLResInfo> ParseArrayToDict(DLResInfo[] array) {
            Dictionary<string, DLResInfo> dict = new Dictionary<string, DLResInfo>();
            foreach(var exp in array ?? new DLResInfo[0]) {
                dict[exp.fn] = exp;
            }
            return dict;
        }

        #region start
        public void Init(string upPkgInfoUrl, string updateResSaveDir, string pkgInfoUrl, string pkgResSaveDir) {
            mUpdatePkgInfoUrl = upPkgInfoUrl;
            mUpdateResSaveDir = updateResSaveDir;
            mPkgInfoUrl = pkgInfoUrl;
            mPkgResSaveDir = pkgResSaveDir;
            // The temporary update directory sits beside the update directory. Example:
            // "res/update/" becomes "res/update_tmp".
            mUpdateResSaveDirTmp = mUpdateResSaveDir.TrimEnd('\\', '/') + "_tmp";
            BeginInit();
        }

        /// <summary>
        /// async void: callers learn the outcome only through the step events (InitFail, or
        /// InitSuccess then NeeUpdateRes or DoNotUpdateRes) and the IsInit flag.
        /// </summary>
        private async void BeginInit() {
            try
            {
                // All queues and dictionaries are replaced, so a re-run discards pending and
                // in-flight bookkeeping from the previous run.
                mPriorityQueue = new ConcurrentQueue<DLResInfo>();
                mDLFailQueue = new ConcurrentQueue<DLResInfo>();
                mDLQueue = new ConcurrentQueue<DLResInfo>();
                mInDLDict = new ConcurrentDictionary<string, DLResInfo>();

                mUpdateDLQueue = new ConcurrentQueue<DLResInfo>();
                mDict = new ConcurrentDictionary<string, DLResInfo>();

                SetJGStep(JG_STEP.BeginInit);
                HashUtil.CreateDirIfNotExist(mPkgResSaveDir);
                HashUtil.CreateDirIfNotExist(mUpdateResSaveDir);
                //检查pkg更新
                if (!IsInit) {
                    //拿到整包信息，判断是否更新    //网络错误怎么办--重试
                    mPkInfo = await GetWholePkgInfo(mPkgInfoUrl);

                    // 获取资源对比信息                 //网络错误怎么办--重试
                    DLResInfo[] resInfoLst = null;
                    // The local package info file exists only after a completed background
                    // download, so this branch handles upgrading a finished package. The other
                    // branch handles a first or resumed download.
                    if (File.Exists(localBgDLPkgInfo)) {
                        PkgInfo localPkgInfo = GetLocalBgDlPkgInfo();
                        // When the server version is not newer, nothing is queued and mDict stays
                        // empty, so the background download reports complete at once.
                        if (IsNewResVersion(localPkgInfo.resVer, mPkInfo.resVer)) {
                            SetJGStep(JG_STEP.UpgradeNorPkg);
                            resInfoLst = await GetPkgResInfo(mPkInfo); 
                            await Task.Run(() => {
                                try
                                {
                                    for (int i = 0; i < resInfoLst.Length; i++)
                                    {
                                        DLResInfo exp = resInfoLst[i];
                                        mDict[exp.fn] = exp;
                                        exp.Status = DL_FILE_STATUS.READY;
                                    }
                                    SetJGStep(JG_STEP.CheckPkgResMd5);
                                    DLResInfo[] localInfo = GetLocalBgDLResLst();
                                    Dictionary<string, DLResInfo> localInfoDict = ParseArrayToDict(localInfo);
                                    for (int i = 0; i < resInfoLst.Length; i++)
                                    {
                                        // Progress is (i+1)/(n+1) so it never reaches 1 while
                                        // checking. Example: 4 entries report 0.2, 0.4, 0.6 and
                                        // 0.8.
                                        SyncProgress((i + 1) * 1.0f / (resInfoLst.Length + 1));
                                        DLResInfo info = resInfoLst[i];
                                        DLResInfo locInfo;
                                        // 兼容性，如果localInfo不存在，默认认为都不存在
                                        if (localInfoDict.TryGetValue(info.fn, out locInfo))
                                        {
                                            string filePath = GetAssetPath(info.fn);
                                            if (File.Exists(filePath))
                                            {
                                                // Compares the old recorded md with the new one
                                                // instead of hashing the file; a changed file is
                                                // deleted and queued.
                                                if (locInfo.md == info.md)
                                                {
                                                    info.Status = DL_FILE_STATUS.EXISTS;
                                                    continue;
                                                }
                                                else
                                                {
                                                    File.Delete(filePath);
                                                }
                                            }
                                        }
                                        mDLQueue.Enqueue(info);
                                    }
                                }
                                catch (Exception e)
                                {
                                    LogUtil.Exception(e);
                                    // Rethrown so the awaiting code reaches the outer catch and
                                    // init fails.
                                    throw e;
                                }
                            });
                        }
                    }else {
                        // 获取资源对比信息                 //网络错误怎么办--重试
                        SetJGStep(JG_STEP.DLFirstNorPkg);
                        resInfoLst = await GetPkgResInfo(mPkInfo);
                        SetJGStep(JG_STEP.CheckPkgResMd5);
                        string lastDlPkgVersion = GetLastPkgDLVersion();
                        // Same version means a resumed first download, whose files were already
                        // written after passing the download checks.
                        var IsSameVersion = lastDlPkgVersion == mPkInfo.resVer;
                        // 序列化到队列中 
                        await Task.Run(() => {
                            for (int i = 0; i < resInfoLst.Length; i++) {
                                DLResInfo exp = resInfoLst[i];
                                mDict[exp.fn] = exp;
                                exp.Status = DL_FILE_STATUS.READY;
                                string path = GetAssetPath(exp.fn);
                                if (File.Exists(path)) {
                                    if (IsSameVersion) {
                                        // 如果版本号相同，视文件存在
                                        exp.Status = DL_FILE_STATUS.EXISTS;
                                    }else {
                                        // Different or unknown version: each existing file is
                                        // hashed and deleted if it does not match, so only stale
                                        // files are downloaded.
                                        string md5 = HashUtil.GetMD5Hash(path);
                                        if (md5 == exp.md) {
                                            exp.Status = DL_FILE_STATUS.EXISTS;
                                        }else {
                                            File.Delete(path);
                                        }
                                    }
                                }
                                if (!IsSameVersion) {
                                    // Progress is reported only when hashing, which is the slow
                                    // path.
                                    SyncProgress((i + 1) * 1.0f / (resInfoLst.Length + 1));
                                }
                            }
                        });

                        SetJGStep(JG_STEP.GetOrderResLst);
                        // 获取优先下载资源 
                        using (var client = new HttpClient()) {
                            var response = await client.GetAsync(mPkInfo.dlOrderUrl);
                            response.EnsureSuccessStatusCode();
                            var content = await response.Content.ReadAsStringAsync();
                            await Task.Run(() => {
                                // 处理优先级  # 每行一个fileName
                                string[] filenames = content.Replace("\r", "").Split('\n');
                                // Starts with every entry, and removes those queued in the order
                                // file, so the loop below queues each leftover entry once.
                                HashSet<DLResInfo> set = new HashSet<DLResInfo>(mDict.Values);
                                foreach (string exp in filenames) {
                                    DLResInfo info;
                                    // Names in the order file that are not in the package, or are
                                    // empty lines, are ignored.
                                    if (mDict.TryGetValue(exp, out info)) {
                                        // Files marked EXISTS are not READY and are skipped, so
                                        // they are never downloaded.
                                        if (info.IsReady()) {
                                            mDLQueue.Enqueue(info);
                                            set.Remove(info);
                                        }
                                    }
                                }
                                foreach (DLResInfo info in set) {
                                    if (info.IsReady()) {
                                        mDLQueue.Enqueue(info);
                                    }
                                }
                            });
                        }
                        // The marker is written only when work remains; a fully present package
                        // leaves no marker.
                        if (mDLQueue.Count > 0) {
                            SetLastPkgDLVersion(mPkInfo.resVer);
                        }
                    }


                    // 检查更新
                    SetJGStep(JG_STEP.CheckLocalWithNorPkgInfoVer);
                    // The local resource version belongs to the update directory and is separate
                    // from the background package's files.
                    string localVersion = GetLocalResVer();
                    CurrentResVersion = localVersion;
                    // A newer whole package supersedes any applied updates. The update directory
                    // is cleared and the whole package's list becomes the local baseline version
                    // and file list.
                    if (IsNewResVersion(localVersion, mPkInfo.resVer)) {
                        SetJGStep(JG_STEP.CleanUpdateResCache);
                        HashUtil.DelAndCreateDir(mUpdateResSaveDir);
                        // 初始化好的资源版本,按整包来
                        localVersion = mPkInfo.resVer;
                        // resInfoLst is still null when the upgrade branch found nothing newer, so
                        // the list is fetched here.
                        if(resInfoLst == null) {
                            resInfoLst = await GetPkgResInfo(mPkInfo);
                        }
                        SetLocalVersion(localVersion, resInfoLst);
                        CurrentResVersion = mPkInfo.resVer;
                    }

                    // 检查补包信息
                    SetJGStep(JG_STEP.CheckLocalVerWithUpdatePkgInfoVer);
                    mUpdatePkgInfo = await GetUpdatePkgInfo(mUpdatePkgInfoUrl);
                    // Compared against localVersion, which may just have been raised to the whole
                    // package's version.
                    bool NeedUpdate = IsNewResVersion(localVersion, mUpdatePkgInfo.resVer);
                    if (NeedUpdate) {
                        CurrentResVersion = mUpdatePkgInfo.resVer;
                        NeedUpdateAllSize = 0;
                        // Update files are downloaded into the temporary directory and moved in
                        // only after every one succeeds.
                        HashUtil.DelAndCreateDir(mUpdateResSaveDirTmp);
                        SetJGStep(JG_STEP.GetUpdateResLst);
                        var updatePkgResLst = await GetPkgResInfo(mUpdatePkgInfo);
                        await Task.Run(() => {
                            // Reads the local list file; if that file does not exist this throws
                            // and init fails.
                            Dictionary<string, BaseFileInfo> locDictInfo = GetLocalResLst(); //获取本地文件列表，用来匹对服务器
                            // 先将所有完整包资源序列化到队列，看是否有差异  #完整包里没有的文件不删除
                            if (updatePkgResLst != null && updatePkgResLst.Length > 0) {
                                for (int i = 0; i < updatePkgResLst.Length; i++) {
                                    DLResInfo upInfo = updatePkgResLst[i];
                                    BaseFileInfo locInfo;
                                    // Files whose md matches the local list are skipped. They
                                    // still count in resCnt, so GetUpResProgress treats them as
                                    // done.
                                    if (locDictInfo.TryGetValue(upInfo.fn, out locInfo)) {
                                        if (locInfo.md == upInfo.md) {
                                            continue;
                                        }
                                    }
                                    if (NeedUpdate) {
                                        // UI自己统计进度  
                                        mUpdateDLQueue.Enqueue(upInfo);
                                        upInfo.Status = DL_FILE_STATUS.READY;
                                        // Total bytes to fetch, reported with downLoadedSize
                                        // through the update progress event.
                                        NeedUpdateAllSize += upInfo.size;
                                    }
                                }
                            }
                        });
                    }
                    SetJGStep(JG_STEP.CheckUpdateFinish);
                }
            } catch(Exception e) {
                // IsInit stays false, so Update does nothing and a later call to ReInit or Init is
                // needed to retry.
                SetJGStep(JG_STEP.InitFail);
                LogUtil.Exception(e);
                return;
            }

            IsInit = true;
            SetJGStep(JG_STEP.InitSuccess);
            // The update queue decides whether the caller is asked to run the update package
            // download first.
            if (mUpdateDLQueue.Count > 0) {
                SetJGStep(JG_STEP.NeeUpdateRes);
            }else {
                SetJGStep(JG_STEP.DoNotUpdateRes);
            }
        }

        public void StartBgDL() {
            SetJGStep(JG_STEP.StartBgDL);
        }

        public void PauseDowload() {
            SetJGStep(JG_STEP.PauseBgDownload);
        }

        /// <summary>
        /// Polls Update in a loop on a pool thread until the background download finishes. The loop
        /// does not wait between calls.
        /// </summary>
        internal void StartTask() {
            Task.Run(() => {
                while (!IsFinish) {
                    Update();
                }
            });
        }

        /// <summary>
        /// Each call does one of three things in priority order: update downloads, priority
        /// downloads, or normal downloads when started and not paused.
        /// </summary>
        public void Update() {
            if (!IsInit) return;

            if (IsFinish) return;

            // During the update phase only one download runs at a time (nOfDL < 1), and background
            // work waits until the phase is left.
            if (IsInUpdate) {
                //更新包下载
                while ((mUpdateDLQueue.Count > 0 || mDLFailQueue.Count > 0) && nOfDL < 1) {
                    AutoDLUpdateRes();
                }

                // Applies the update only after StartUpdateResDL has set BeginUpdateResBegin, so
                // the caller controls when files are replaced.
                if (IsUpDLFinish() && mJGCurStep == JG_STEP.BeginUpdateResBegin) {
                    //下载完//自动替换-->localReslstFile
                    UpdateLocalResLst();
                }
            }else if (nOfDL < maxDL && mPriorityQueue.Count > 0) {
                //优先下载
                while(mPriorityQueue.Count > 0 && nOfDL < maxDL) {
                    // Priority entries run even when the background download is paused or not
                    // started, because this branch is checked before the pause test.
                    AutoDLPriorityRes();
                }
            }else {
                // Normal downloads need StartBgDL; PauseDowload stops new ones, while running
                // downloads still finish.
                if (IsPause || !IsInDL) return;
                
                if (IsInDL && nOfDL < maxDL && mDLQueue.Count > 0) {
                    //正常下载
                    AutoDLNormalRes();
                }else if (IsInDL && IsDLFinish()) {
                    //下载完成
                    OnDLFinish();
                }
            }
        }

        private void AutoDLPriorityRes() {
            if (mPriorityQueue.Count > 0) {
                DLResInfo info;
                if (mPriorityQueue.TryDequeue(out info)) {
                    // Entries no longer READY are dropped here. This covers a file queued twice
                    // (by RuntimeDL and the normal queue) that has already started or finished.
                    if (info.IsReady()) {
                        Interlocked.Increment(ref nOfDL);
                        // The counter is raised before the call so the next loop check in Update
                        // already sees the slot as taken.
                        DownOneRes(info.fn, OnDLResFinish);
                    }
                }
            }
        }

        private void AutoDLNormalRes() {
            DLResInfo info;
            if (mDLQueue.TryDequeue(out info)) {
                if (info.IsReady()) {
                    Interlocked.Increment(ref nOfDL);
                    DownOneRes(info.fn, OnDLResFinish);
                }
            }
        }

        /// <summary>
        /// Runs on the download's completion thread. The counter is decremented last, so failed
        /// entries are back in a queue before the slot is freed.
        /// </summary>
        private void OnDLResFinish(DLResInfo info, bool IsSuccess) {
            DLResInfo tmp;
            mInDLDict.TryRemove(info.fn, out tmp);
            if (IsSuccess) {
                info.RaiseEvent();
            }
            //处理队列中下载失败的
            while (mDLFailQueue.Count > 0) {
                DLResInfo failInfo;
                if (mDLFailQueue.TryDequeue(out failInfo)) {
                    // 404 entries leave every queue and are not retried, so progress still reaches
                    // 1 without them.
                    if (failInfo.result == System.Net.HttpStatusCode.NotFound) {
                        LogUtil.Warning("dl missing " + failInfo.fn);
                    }else {
                        // Other failures are reset to READY and retried through the priority
                        // queue, which also raises maxDL to crazyTask.
                        failInfo.Status = DL_FILE_STATUS.READY;
                        mPriorityQueue.Enqueue(failInfo);
                    }
                }
            }

            SyncProgress();
            Interlocked.Decrement(ref nOfDL);
        }
        #endregion

        #region sync-fn
        /// <summary>
        /// On-demand request for one file. A file already downloaded answers true at once, and a
        /// name not in the package answers false.
        /// </summary>
        public void RuntimeDL(string fileName, Action<bool> dlFinish) {
            DLResInfo info;
            if (mDict.TryGetValue(fileName, out info)) {
                if (info.IsDLSuccess()) {
                    if (dlFinish != null) {
                        dlFinish(true);
                    }
                }else {
                    // The handler is attached to the entry even if it is already in flight, so the
                    // running download's success path reaches it.
                    info.onDLFinishHandler += dlFinish;
                    // Queued only when idle. A file still READY in the normal queue is queued
                    // again here, and the later copy is skipped by the READY check on dequeue.
                    if (info.IsReady() && !mInDLDict.ContainsKey(fileName)) {
                        mPriorityQueue.Enqueue(info);
                    }
                }
            }else {
                LogUtil.Warning(fileName + ",not in pkg，" + mPkInfo.pkgUrl);
                if (dlFinish != null) {
                    dlFinish(false);
                }
            }
        }
        #endregion


        #region  update info

        private event Action<float, long, long> OnUpdateProgressEvent;
        public long NeedUpdateAllSize { get; private set; }
        public long downLoadedSize { get; private set; }

        private string _localVerFile = "PkgVersionInfo.txt";
        private string _localResLstFile = "PkgUpdateInfo.txt";
        private string mUpdatePkgInfoUrl;
        private string mUpdateResSaveDir;
        private string mUpdateResSaveDirTmp;
        private UpdatePkgInfo mUpdatePkgInfo;
        /// <summary>
        /// Like the package bookkeeping files, these sit in the parent of the update directory.
        /// </summary>
        public string localVerFile {
            get { return mUpdateResSaveDir + "/../" + _localVerFile; }
        }
        public string localReslstFile {
            get { return mUpdateResSaveDir + "/../" + _localResLstFile; }
        }

        ConcurrentQueue<DLResInfo> mUpdateDLQueue;
        #region 
        public void RegProgressChangeEvent(Action<float, long, long> act, bool isRegister) {
            if (isRegister) {
                OnUpdateProgressEvent += act;
            }else {
                OnUpdateProgressEvent -= act;
            }
        }

        private string GetLocalResVer() {
            string resVer = "1.0.0.0";
            if (File.Exists(localVerFile)) {
                string[] resVerInfo = File.ReadAllText(localVerFile).Split('\n');
                resVer = resVerInfo[0].Trim('\n').Trim('\r');
            }
            return resVer;
        }

        /// <summary>
        /// Writes the version first and then the file list. If either write fails the whole update
        /// directory is deleted, so the local resources must be rebuilt.
        /// </summary>
        private void SetLocalVersion(string resVer, BaseFileInfo[] ResInfo) {
            try {
                if (File.Exists(localVerFile))
                    File.Delete(localVerFile);
                File.WriteAllText(localVerFile, resVer);

                if (File.Exists(localReslstFile))
                    File.Delete(localReslstFile);
                File.WriteAllText(localReslstFile, LitJson.JsonMapper.ToJson(ResInfo));
            }catch(Exception e) {
                Directory.Delete(mUpdateResSaveDir, true);
                LogUtil.Exception(e);
            }
        }

        /// <summary>
        /// Later entries with the same name overwrite earlier ones.
        /// </summary>
        private Dictionary<string, BaseFileInfo> GetLocalResLst() {
            string content = File.ReadAllText(localReslstFile);
            BaseFileInfo[] oldRes = LitJson.JsonMapper.ToObject<BaseFileInfo[]>(content);
            Dictionary<string, BaseFileInfo> locRes = new Dictionary<string, BaseFileInfo>();
            foreach (var res in oldRes) {
                locRes[res.fn] = res;
            }
            return locRes;
        }

        /// <summary>
        /// Same retry rule as GetWholePkgInfo: the fourth failed attempt rethrows and fails init.
        /// </summary>
        private async Task<UpdatePkgInfo> GetUpdatePkgInfo(string pkgUrl) {
            UpdatePkgInfo pkInfo = null;
            int nCnt = 3;
            while (pkInfo == null) {
                nCnt -= 1;
                try {
                    using (var client = new HttpClient {
                        Timeout = TimeSpan.FromSeconds(5),
                    })
                    using (var response = await client.GetAsync(pkgUrl)) {
                        response.EnsureSuccessStatusCode();
                        string content = await response.Content.ReadAsStringAsync();
                        if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                            pkInfo = LitJson.JsonMapper.ToObject<PkgInfo>(content);
                        } else {
                            LogUtil.Error(string.Format("{0}, {1}", response.StatusCode, pkgUrl));
                        }
                    }
                } catch (Exception e) {
                    LogUtil.Error("GetUpdatePkgInfo " + pkgUrl + ", " + e.Message);
                    if (nCnt < 0) {
                        throw e;
                    }
                }
            }
            return pkInfo;
        }

        private string GetUpdateResPath(string fileName) {
            return mUpdateResSaveDir + "/" + fileName;
        }

        private string GetUpdateResTmpPath(string fileName) {
            return mUpdateResSaveDirTmp + "/" + fileName;
        }
        #endregion
        #endregion

        #region update resource
        /// <summary>
        /// Depends on the declaration order of JG_STEP: every step from NeeUpdateRes to
        /// UpdateLocalResLstSuccess counts as the update phase.
        /// </summary>
        public bool IsInUpdate {
            get {
                return mJGCurStep >= JG_STEP.NeeUpdateRes && mJGCurStep <= JG_STEP.UpdateLocalResLstSuccess;
            }
        }

        public void StartUpdateResDL() {
            SetJGStep(JG_STEP.BeginUpdateResBegin);
        }

        public bool IsUpDLFinish() {
            if (!IsInit) return false;

            return GetUpResProgress() - 1 >= 0;
        }

        /// <summary>
        /// Finished = resCnt minus queued minus in flight. Example: resCnt 20, 5 queued, 1 in
        /// flight gives 14/20 = 0.7. Failed entries waiting in the fail queue are not subtracted.
        /// </summary>
        public float GetUpResProgress() {
            if (!IsInit) return 0;

            int curFinish = mUpdatePkgInfo.resCnt - mUpdateDLQueue.Count - nOfDL;
            return curFinish * 1.0f / mUpdatePkgInfo.resCnt;
        }

        private void SyncUpResProgress() {
            if (OnUpdateProgressEvent != null) {
                OnUpdateProgressEvent(GetUpResProgress(), downLoadedSize, NeedUpdateAllSize);
            }
        }

        private void AutoDLUpdateRes() {
            DLResInfo info;
            if (mUpdateDLQueue.TryDequeue(out info)) {
                if (info.IsReady()) {
                    Interlocked.Increment(ref nOfDL);
                    DownUpdateRes(info, OnUpDLResFinish);
                }
            }
        }

        /// <summary>
        /// 404 entries are dropped with a warning. Other failures return to the update queue and
        /// are fetched again by the one-at-a-time loop in Update.
        /// </summary>
        private void OnUpDLResFinish(DLResInfo info, bool IsSuccess) {
            //处理队列中下载失败的
            while (mDLFailQueue.Count > 0) {
                DLResInfo failInfo;
                if (mDLFailQueue.TryDequeue(out failInfo)) {
                    if (failInfo.result == System.Net.HttpStatusCode.NotFound) {
                        LogUtil.Warning("Update res Not Found: " + failInfo.fn);
                    }else {
                        failInfo.Status = DL_FILE_STATUS.READY;
                        mUpdateDLQueue.Enqueue(failInfo);
                    }
                }
            }

            SyncUpResProgress();
            Interlocked.Decrement(ref nOfDL);
        }

        /// <summary>
        /// Same flow as DownOneRes, but it reads from the update package URL, writes into the
        /// temporary directory and adds the entry's size to downLoadedSize.
        /// </summary>
        private async void DownUpdateRes(DLResInfo info, Action<DLResInfo, bool> dlFinish) {
            try {
                info.Status = DL_FILE_STATUS.IN_DL;
                using (var client = new HttpClient {
                    Timeout = TimeSpan.FromSeconds(5),
                })
                {
                    info.CacheClient(client);
                    client.DefaultRequestHeaders.Range = new RangeHeaderValue(info.offset, info.offset + info.size - 1);
                    using (var response = await client.GetAsync(mUpdatePkgInfo.pkgUrl)) {
                        info.result = response.StatusCode;
                        response.EnsureSuccessStatusCode();

                        var contentStream = await response.Content.ReadAsStreamAsync();

                        bool IsSuccess = false;
                        // 处理可能的206状态码（部分内容）  
                        if (response.StatusCode == System.Net.HttpStatusCode.OK ||
                            response.StatusCode == System.Net.HttpStatusCode.PartialContent) {
                            // 处理成功的响应  
                            if (mPkInfo.useMd5) {
                                string md5 = HashUtil.GetMD5Hash(contentStream);
                                IsSuccess = info.md == md5;
                            }else {
                                IsSuccess = true;
                            }
                        }
                        // 注意：这里的responseBody可能是整个文件，也可能是文件的一部分  

                        if (IsSuccess) {
                            string newFilePath = GetUpdateResTmpPath(info.fn);
                            using (FileStream fileStream = File.Create(newFilePath)) {
                                contentStream.Position = fileStream.Position = 0;
                                contentStream.CopyTo(fileStream);
                                contentStream.Flush();
                            }
                            downLoadedSize += info.size;
                        } else {
                            mDLFailQueue.Enqueue(info);
                        }
                        info.Status = IsSuccess ? DL_FILE_STATUS.SUCCESS : DL_FILE_STATUS.MD5ERR;
                    }
                }
            } catch (Exception e) {
                // The partial temporary file is removed so UpdateLocalResLst never moves a broken
                // file into place.
                LogUtil.Error("DownUpdateRes " + mPkInfo.pkgUrl + " " + info.fn + " " + e.ToString());
                info.Status = DL_FILE_STATUS.DL_FAILD;
                mDLFailQueue.Enqueue(info);
                string newFilePath = GetUpdateResTmpPath(info.fn);
                if (File.Exists(newFilePath)) {
                    File.Delete(newFilePath);
                }
            } finally {
                info.CacheClient(null);
                if (dlFinish != null) {
                    dlFinish(info, info.IsDLSuccess());
                }
            }
        }


        /// <summary>
        /// Only the component at index 3 is compared; the first three parts are ignored.
        /// </summary>
        private bool IsNewResVersion(string oldVersion, string newVersion) {
            return VersionCheck(oldVersion, newVersion, 3);
        }

        private bool VersionCheck(string oldVersion, string newVersion, int nIdx) {
            bool res = false;
            string[] oldV = oldVersion.Split('.');
            string[] newV = newVersion.Split('.');
            try {
                if (nIdx < oldV.Length && nIdx < newV.Length) {
                    if (int.Parse(newV[nIdx]) > int.Parse(oldV[nIdx])) {
                        res = true;
                    }
                }
            }catch (Exception) {
                string info = string.Format("oldVer:{0}, newVer:{1}, idx:{2}", oldVersion, newVersion, nIdx);
                LogUtil.Error(info);
            }
            return res;
        }

        /// <summary>
        /// Moves each file from the temporary directory over its counterpart in the update
        /// directory, merges them into the local list, then writes the update version and the
        /// merged list.
        /// </summary>
        private void UpdateLocalResLst() {
            SetJGStep(JG_STEP.BeginUpdateLocalResLst);
            // Read before the list file is deleted, so unchanged entries carry over into the
            // rewritten list.
            Dictionary<string, BaseFileInfo> locRes = GetLocalResLst();
            // 移出tmp的文件
            string[] tmpFiles = Directory.GetFiles(mUpdateResSaveDirTmp, "*", SearchOption.AllDirectories);
            // 当真正更新时，删除本地文件，服务器会开始从新文件创建
            File.Delete(localVerFile);
            File.Delete(localReslstFile);
            foreach (var file in tmpFiles) {
                // The entry's fn gives the destination path; an existing file there is deleted
                // first because File.Move does not overwrite.
                BaseFileInfo res = new BaseFileInfo(file);
                string newPath = GetUpdateResPath(res.fn);
                if (File.Exists(newPath)) {
                    File.Delete(newPath);
                }
                File.Move(file, newPath);
                locRes[res.fn] = res;
            }

            // Until this succeeds the version and list files are absent; SetLocalVersion clears
            // the update directory if the write fails.
            SetLocalVersion(mUpdatePkgInfo.resVer, locRes.Values.ToArray());
            SetJGStep(JG_STEP.UpdateLocalResLstSuccess);

            OnUpdateResSuccess();
        }

        /// <summary>
        /// ResUpdateSuccess lies outside the IsInUpdate range, so the next Update call goes back to
        /// priority and background downloads.
        /// </summary>
        private void OnUpdateResSuccess() {
            SetJGStep(JG_STEP.ResUpdateSuccess);
        }
        #endregion
    }
}
