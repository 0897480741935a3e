/*
 * Two enums: the steps YGame reports through its step events and GetStep, and the state of one
 * file download.
 */
namespace TaldeRia {
    // 顺序即BeginInit设置的顺序，IsInUpdate按NeeUpdateRes..UpdateLocalResLstSuccess区间判断
    public enum JG_STEP {
        None,
        BeginInit,
        GetWholePkgInfo,
        UpgradeNorPkg,
        DLFirstNorPkg,
        GetNorResLst,
        CheckPkgResMd5,
        GetOrderResLst,
        CheckLocalWithNorPkgInfoVer,
        CleanUpdateResCache,
        CheckLocalVerWithUpdatePkgInfoVer,
        GetUpdateResLst,
        CheckUpdateFinish,
        /// <summary>
        /// InitFail, NeeUpdateRes and DoNotUpdateRes are the three steps the example and tests wait
        /// on to know that init has ended.
        /// </summary>
        InitFail,
        InitSuccess,
        NeeUpdateRes,
        BeginUpdateResBegin,
        BeginUpdateLocalResLst,
        UpdateLocalResLstSuccess,
        ResUpdateSuccess,
        DoNotUpdateRes,
        StartBgDL,
        PauseBgDownload,
        BgDownloadFinish,
    }

    public enum DL_FILE_STATUS {
        READY,
        IN_DL,
        SUCCESS,
        MD5ERR,
        DL_FAILD,
        /// <summary>
        /// EXISTS is counted as a success by DLResInfo.IsDLSuccess, like SUCCESS.
        /// </summary>
        EXISTS,
    }
}
