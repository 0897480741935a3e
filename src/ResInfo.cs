/*
 * Data classes for resource lists and package info: a file name with its MD5, a resource's byte
 * range and download state inside a package, and the fields of the package and patch info JSON.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace TaldeRia {
    public class BaseFileInfo {
        public string fn;
        public string md;

        public BaseFileInfo() { }

        /// <summary>
        /// Only the file name is kept, with its folder dropped; md is the MD5 of the whole file's
        /// contents.
        /// </summary>
        public BaseFileInfo(string file) {
            fn = Path.GetFileName(file);
            md = HashUtil.GetMD5Hash(file);
        }
    }

    public class DLResInfo : BaseFileInfo {
        /// <summary>
        /// offset and size give the resource's byte range inside the package file, counted from its
        /// first byte.
        /// </summary>
        public long offset;
        public long size;
        public DL_FILE_STATUS Status;
        public HttpStatusCode result;
        public event Action<bool> onDLFinishHandler;
        private HttpClient mClient;

        public void CacheClient(HttpClient client) {
            mClient = client;
        }

        public bool IsReady() {
            return Status == DL_FILE_STATUS.READY;
        }

        public bool IsDLSuccess() {
            return Status == DL_FILE_STATUS.SUCCESS || Status == DL_FILE_STATUS.EXISTS;
        }

        /// <summary>
        /// The handlers always receive true, and nothing happens when none is attached.
        /// </summary>
        public void RaiseEvent() {
            if (onDLFinishHandler != null) {
                onDLFinishHandler(true);
            }
        }
    }

    public class UpdatePkgInfo {
        public string resVer;
        public string pkgUrl;
        /// <summary>
        /// Here offset and size locate the resource list JSON, which follows the resource bytes in
        /// the package at pkgUrl.
        /// </summary>
        public long offset;
        public long size;
        public int resCnt;
    }

    public class PkgInfo : UpdatePkgInfo {
        public bool useMd5;
        public int crazyTask;
        public int slientTask;
        /// <summary>
        /// dlOrderUrl is the address of the order list, one file name per line.
        /// </summary>
        public string dlOrderUrl;
    }
}
