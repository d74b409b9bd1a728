using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace Viewer {
    /// <summary>
    /// Keeps downloaded objects in a cache folder and fetches them on background threads. While an
    /// id is pending, fetch_ids maps it to its single WorkItem.
    /// </summary>
    public class ImageMgr {
        /// <summary>
        /// Count of unfinished fetches. FetchThread reads zero as a stop signal, which is how
        /// CancelAll works.
        /// </summary>
        public int ActiveFetches = 0;

        Queue fetch_queue = new Queue();
        Hashtable fetch_ids = new Hashtable();
        Network net;
        string subdir;

        public ImageMgr(Network n, string sub_dir) {
            net = n;
            subdir = sub_dir;
        }
        
        public string CacheDir {
            get {
                return Path.Combine(Database.GetMyFolder(), subdir);
            }
        }

        public string GetCacheObjPath(string obj_id) {
            // '%' is stripped so the id can serve as a file name, so two ids that differ only by
            // '%' share one cache file.
            return Path.Combine(CacheDir, obj_id.Replace("%", ""));
        }

        /// <summary>
        /// Start fetching an image right away and return a ptr to the WorkItem
        /// When the fetch is complete, invoke the callback
        /// </summary>
        public WorkItem StartFetch(string img_id, WorkItemComplete cback, object data = null) {
            // A pending fetch for the same id is returned as is, and only its first caller's
            // callback and data are kept.
            WorkItem w = fetch_ids[img_id] as WorkItem;
            if (w != null) return w;

            w = new WorkItem(img_id, cback);
            // Set before the item is queued, where any fetch thread may take it.
            w.data = data;

            lock(this.fetch_queue) {
                this.fetch_queue.Enqueue(w);
                this.fetch_ids.Add(img_id, w);
            }

            // Each call starts another thread, and all threads drain the same queue. This item may
            // therefore be run by a thread started elsewhere.
            // Counted before the thread starts, so a quick fetch never reads zero as cancellation.
            Interlocked.Increment(ref ActiveFetches);
            Thread t = new Thread(new ThreadStart(this.FetchThread));
            t.Start();
            return w;
        }

        /// <summary>
        /// Queue the image fetch to start later. Useful for doing "bulk"
        /// fetches similar to how images are displayed.
        /// </summary>
        public WorkItem QueueFetch(string img_id, WorkItemComplete cback) {
            WorkItem w = fetch_ids[img_id] as WorkItem;
            if (w != null) return w;

            w = new WorkItem (img_id, cback);

            lock (this.fetch_queue) {
                this.fetch_queue.Enqueue(w);
                this.fetch_ids.Add(img_id, w);
            }
            // Counted now, but no thread is started. StartQueued must be called before anything
            // runs.
            Interlocked.Increment(ref ActiveFetches);
            return w;
        }

        

        /// <summary>
        /// With static_dload and a cached file, this returns an already completed item holding the
        /// cached bytes. No callback runs, and neither fetch_ids nor ActiveFetches changes.
        /// Otherwise it becomes a normal queued fetch.
        /// </summary>
        public WorkItem QueueFetch(string obj_id, bool static_dload, WorkItemComplete cback) {
            string filename = GetCacheObjPath (obj_id);
            if (File.Exists(filename)) {
                if (static_dload) {
                    // just get from the cache
                    WorkItem w = new WorkItem(obj_id, cback);

                    w.bytes = ReadFile (filename);
                    w.completed = true;
                    return w;
                }
            }
            return QueueFetch(obj_id, cback);
        }
        /// <summary>
        /// Start all queued image fetches in the background and return
        /// </summary>
        public void StartQueued() {
            Thread t = new Thread(new ThreadStart(this.FetchThread));

            t.Start();
        }
        
        /// <summary>
        /// Cancel any in-progress fetches
        /// </summary>
        public void CancelAll() {
            // A download in progress is not stopped. Each fetch thread sees the zero after its
            // current item, skips that item's callback, and clears the queue.
            ActiveFetches = 0;
        }

        WorkItem GetNext() {
            lock (this.fetch_queue) {
                if (fetch_queue.Count > 0) {
                    return fetch_queue.Dequeue() as WorkItem;
                }
            }
            return null;
        }

        void FetchThread() {
            WorkItem w;

            while ((w = GetNext()) != null) {
                w.bytes = null;
                try {
                    DateTime dt;
                    string filename = GetCacheObjPath (w.obj_id);

                    try {
                        // The cache file's write time is sent with the request as the age of the
                        // cached copy.
                        dt = OpenNETCF.IO.FileEx.GetLastWriteTimeUtc(filename);
                    }
                    catch (ArgumentException) {
                        // A path the file API rejects is treated as an object that does not exist,
                        // so the item ends with null bytes.
                        throw new NetObjectNotFoundException();
                    }
                    catch (FileNotFoundException) {
                        // no file in cache yet, just use really old time in GMT
                        dt = DateTime.FromFileTime(0);
                    }
                    catch (IOException) {
                        // Any other IO error counts as an empty cache and forces a full download.
                        dt = DateTime.FromFileTime(0);
                    }
                    // A null result means the cached copy is still current. dt is passed by ref,
                    // and the value it holds afterwards is stamped on a newly written file.
                    w.bytes = net.DownloadObject(w.obj_id, ref dt, new NetDownloadCback(this.ImageProgress), w);
                    if (w.bytes == null) {
                        // image was the same as cached, so read from cache
                        w.bytes = ReadFile(filename);
                        w.totalwork = w.bytes.Length;
                    }
                    else {
                        // new image, update the cache
                        try {
                            using(FileStream fs = File.Create(filename)){
                                fs.Write(w.bytes, 0, w.bytes.Length);
                                fs.Close();
                            }

                            // Setting the time can fail right after the write. It is tried up to
                            // three times, 50 ms apart; if every try fails, the file keeps its own
                            // write time.
                            for (int i=0;i<3;++i) {
                                try {
                                    OpenNETCF.IO.FileEx.SetLastWriteTimeUtc(filename, dt);
                                    break;
                                }
                                catch {}
                                Thread.Sleep(50); // wait for file to sync
                            }
                        }
                        catch (IOException) {} // file error, ok
                    }
                }
                catch (NetObjectNotFoundException) {}
                catch (NetDownloadException){}
                
                // Zero means the fetch was cancelled. The thread then stops without completing or
                // calling back this item, and clears the queue below.
                if (ActiveFetches == 0) break;
                if (ActiveFetches > 0) Interlocked.Decrement(ref ActiveFetches);

                // We are only guaranteed to have a unique obj_id per list
                lock (this.fetch_queue)
                    fetch_ids.Remove(w.obj_id);
                // This is also reached after a not-found or download error. In that case bytes is
                // null but the item is still marked completed.
                w.completed = true;
                
               // The callback runs on this fetch thread.
               w.cback(w);           
            }
            // Clear out any queued images when the fetches were cancelled; an empty queue ends the
            // loop with w null, and an item queued meanwhile is left to its own thread.
            if (w != null) lock (this.fetch_queue) {
                // Items still queued are dropped here, and their callbacks never run.
                fetch_queue.Clear();
                fetch_ids.Clear();
            }
        }

        byte[] ReadFile(string cache_filename) {
            byte[] bytes;

            using (FileStream fs = File.OpenRead(cache_filename)) {
                 bytes = new byte[fs.Length];
                 fs.Read(bytes, 0, bytes.Length);
                 fs.Close();
            }
            return bytes;
        }

        /// <summary>
        /// Progress uses the same callback as completion, so a callback must check completed to
        /// tell the two apart.
        /// </summary>
        void ImageProgress(object data, int workdone, int totalwork) {
            WorkItem w = data as WorkItem;

            w.workdone = workdone;
            w.totalwork = totalwork;
            w.cback(w);
        }

        public string CreateTemp() {
            return Path.GetTempFileName();
        }
    }

    public class WorkItem {
        public string obj_id;
        public byte[] bytes;
        public object data; // for caller's use
        public int workdone, totalwork;
        public bool completed;
        internal WorkItemComplete cback;
        
        public WorkItem(string id, WorkItemComplete cb) {
            obj_id = id;
            cback = cb;
            bytes = null;
            workdone = 0;
            // -1 means the total size is not yet known.
            totalwork = -1;
            completed = false;
        }
    }
}
