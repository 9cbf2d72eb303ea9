/*
 * Gives a caller guarded file operations inside directories registered in a JSON policy file under
 * PolicyDirectory. RegisterRoot records a root under a new GUID. Handle passes a payload to
 * Execute, which loads the root from the policy, resolves a relative path against it through
 * Resolve, and then lists, reads, creates a directory, renames, moves to trash or runs a chunked
 * upload. RegisterRoot and Handle hold the same Gate lock, so policy and upload records are
 * changed by one call at a time within the process. Uploads need upload_begin, then upload_chunk
 * calls in offset order, then upload_commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Dramelix.LegacyNode;

/// <summary>Guarded access to registered file roots.</summary>
public static class FilesControl {
    /// <summary>
    /// Extra directories that no root or resolved path may lie inside. Null or empty entries are
    /// skipped, and the list is re-read by Protected on every check.
    /// </summary>
    public static string[] ProtectedRoots = new string[0];
    /// <summary>
    /// Holds file-roots.json and is itself protected. Policy throws FILE_POLICY_UNAVAILABLE while
    /// this is null or empty.
    /// </summary>
    public static string PolicyDirectory;

    /// <summary>
    /// Shared by RegisterRoot and Handle, so a read-modify-write of the policy or an upload record
    /// never interleaves with another within this process.
    /// </summary>
    private static readonly object Gate = new object();
    private static string Policy {
        get {
            if (String.IsNullOrEmpty(PolicyDirectory)) throw new NodeError("FILE_POLICY_UNAVAILABLE");
            return Path.Combine(PolicyDirectory, "file-roots.json");
        }
    }

    private static Dictionary<string, object> Read(string path) {
        return Wire.Map(Wire.Parse(File.ReadAllText(path, UTF8Encoding.UTF8)));
    }
    /// <summary>
    /// Writes to a uniquely named temp file beside the target, forces it to disk, then swaps it in
    /// with File.Replace or File.Move. A reader therefore sees either the whole old file or the
    /// whole new one.
    /// </summary>
    private static void Write(string path, object value) {
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var bytes = UTF8Encoding.UTF8.GetBytes(Wire.Json(value));
        using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }
    private static string Text(Dictionary<string, object> d, string k) { return Wire.Text(d, k); }
    /// <summary>
    /// Accepts only values whose boxed type is int or long, within 0..max. A double, string or
    /// boolean is refused, as is a missing key. The cap 4294967296 used by callers is 4 GiB.
    /// </summary>
    private static long Number(Dictionary<string, object> d, string k, long max) {
        object raw;
        long value;
        if (!d.TryGetValue(k, out raw) || (!(raw is int) && !(raw is long)) || !Int64.TryParse(Convert.ToString(raw), out value) || value < 0 || value > max) throw new NodeError("INVALID_FILE_NUMBER");
        return value;
    }
    /// <summary>
    /// Case-insensitive prefix test on a backslash boundary: root C:\data contains C:\data\a but
    /// not C:\database. TrimEnd lets a drive root work too, since "C:\" becomes "C:" plus "\".
    /// </summary>
    private static bool Inside(string path, string root) {
        return path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only drive-letter paths pass; a relative path becomes absolute first. A trailing backslash
    /// is dropped except on a drive root: "D:\work\" gives "D:\work", while "D:\" stays "D:\"
    /// because its length equals its root's.
    /// </summary>
    private static string FullRoot(string path) {
        string full = Path.GetFullPath(path);
        if (!System.Text.RegularExpressions.Regex.IsMatch(full, @"^[A-Za-z]:\\")) throw new NodeError("LOCAL_FILE_ROOT_REQUIRED");
        return full.Length <= Path.GetPathRoot(full).Length ? full : full.TrimEnd('\\');
    }
    /// <summary>
    /// Walks from the path up to the drive root and refuses if any existing component is a reparse
    /// point, such as a symbolic link or junction. Components that do not exist yet are skipped, so
    /// it can run before a directory is created. The loop ends when GetDirectoryName returns null
    /// at the root.
    /// </summary>
    private static void NoLink(string path) {
        var cursor = Path.GetFullPath(path);
        while (!String.IsNullOrEmpty(cursor)) {
            if ((File.Exists(cursor) || Directory.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) throw new NodeError("FILE_LINK_REFUSED");
            cursor = Path.GetDirectoryName(cursor);
        }
    }
    /// <summary>
    /// A path is refused when it lies inside ProtectedRoots, the Windows folder, either Program
    /// Files folder or the policy directory.
    /// </summary>
    private static void Protected(string path) {
        foreach (var value in ProtectedRoots) {
            if (!String.IsNullOrEmpty(value) && Inside(path, Path.GetFullPath(value))) throw new NodeError("PROTECTED_FILE_ROOT");
        }
        var system = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
        foreach (var value in system) {
            if (!String.IsNullOrEmpty(value) && Inside(path, Path.GetFullPath(value))) throw new NodeError("PROTECTED_FILE_ROOT");
        }
        if (!String.IsNullOrEmpty(PolicyDirectory) && Inside(path, Path.GetFullPath(PolicyDirectory))) throw new NodeError("PROTECTED_FILE_ROOT");
    }

    /// <summary>
    /// Normalizes and checks the path, creates the directory if needed, then returns the existing
    /// id when the same path (ignoring case) is already registered, leaving its writable flag
    /// unchanged. Otherwise it saves a new GUID entry.
    /// </summary>
    public static string RegisterRoot(string path, bool writable) {
        lock (Gate) {
            path = FullRoot(path);
            Protected(path);
            NoLink(path);
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            Directory.CreateDirectory(PolicyDirectory);
            // A missing policy file means no roots yet.
            var roots = File.Exists(Policy) ? Read(Policy) : new Dictionary<string, object>();
            foreach (var pair in roots) {
                var candidate = Wire.Map(pair.Value);
                if (Text(candidate, "path").Equals(path, StringComparison.OrdinalIgnoreCase)) return pair.Key;
            }
            string id = Guid.NewGuid().ToString("D");
            roots.Add(id, Wire.Obj("path", path, "writable", writable));
            Write(Policy, roots);
            return id;
        }
    }
    /// <summary>
    /// Looks up the normalized id in the policy. A write needs "writable" to be a boolean true.
    /// Protected and NoLink run again on every use, because links or ProtectedRoots may change
    /// after registration.
    /// </summary>
    private static Dictionary<string, object> Root(string id, bool write) {
        id = Wire.Uuid(id);
        var roots = Read(Policy);
        object raw;
        if (!roots.TryGetValue(id, out raw)) throw new NodeError("FILE_ROOT_NOT_REGISTERED");
        var root = Wire.Map(raw);
        if (write && (!root.ContainsKey("writable") || !(root["writable"] is bool) || !(bool)root["writable"])) throw new NodeError("FILE_ROOT_READ_ONLY");
        string path = Text(root, "path");
        if (!Path.IsPathRooted(path)) throw new NodeError("INVALID_FILE_ROOT");
        Protected(Path.GetFullPath(path));
        NoLink(path);
        return root;
    }
    /// <summary>
    /// Maps a caller's relative path to a full path inside the root. An empty path is allowed only
    /// for list and yields the root itself.
    /// </summary>
    private static string Resolve(Dictionary<string, object> root, string relative, bool allowEmpty) {
        string baseDir = FullRoot(Text(root, "path"));
        if (relative.Length == 0) {
            if (!allowEmpty) throw new NodeError("INVALID_FILE_PATH");
            NoLink(baseDir);
            return baseDir;
        }
        if (relative.Length == 0 || relative.Length > 1024 || Path.IsPathRooted(relative)) throw new NodeError("INVALID_FILE_PATH");
        // Backslashes count as separators, so the per-segment checks below cover both forms.
        string normalized = relative.Replace('\\', '/');
        foreach (var segment in normalized.Split('/')) {
            // Rejects traversal segments, names Windows silently rewrites (trailing dot or space),
            // reserved device names, the agent's own ".dramelix-" folders and names that look like
            // keys or credentials.
            if (segment.Length == 0 || segment == "." || segment == ".." || segment.EndsWith(".") || segment.EndsWith(" ") || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || System.Text.RegularExpressions.Regex.IsMatch(segment, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || segment.StartsWith(".dramelix-", StringComparison.OrdinalIgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(segment, @"(?i)(\.dpapi$|\.key$|^\.env|^license\.cfg$|^identity.*\.json$|^credentials.*|^tokens?\.json$)")) throw new NodeError("PRIVATE_OR_INVALID_FILE_PATH");
        }
        // Containment is checked again after normalization. The root itself is refused here, so
        // only list can address it. Example: base D:\work with "a/b" gives D:\work\a\b.
        string combined = Path.GetFullPath(Path.Combine(baseDir, relative));
        if (!Inside(combined, baseDir) || combined == baseDir) throw new NodeError("FILE_PATH_ESCAPES_ROOT");
        Protected(combined);
        NoLink(combined);
        return combined;
    }
    /// <summary>
    /// The upload folder starts with ".dramelix-", so Resolve never lets a caller name it directly.
    /// </summary>
    private static string UploadDirectory(Dictionary<string, object> root) {
        string directory = Path.Combine(Text(root, "path"), ".dramelix-uploads");
        NoLink(directory);
        if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
        return directory;
    }
    /// <summary>
    /// Finds an upload by its id alone, scanning each writable root's upload folder for
    /// &lt;id&gt;.json. The record's root_id must equal the root it was found under. The record is
    /// returned, and the metadata and .part paths come back through the out parameters.
    /// </summary>
    private static Dictionary<string, object> Upload(string id, out string meta, out string bytes) {
        id = Wire.Uuid(id);
        var roots = Read(Policy);
        foreach (var pair in roots) {
            var root = Wire.Map(pair.Value);
            if (!root.ContainsKey("writable") || !(root["writable"] is bool) || !(bool)root["writable"]) continue;
            var current = Root(pair.Key, true);
            string directory = Path.Combine(Text(current, "path"), ".dramelix-uploads");
            NoLink(directory);
            meta = Path.Combine(directory, id + ".json");
            if (File.Exists(meta)) {
                var d = Read(meta);
                if (Text(d, "root_id") != pair.Key) throw new NodeError("INVALID_UPLOAD_STATE");
                bytes = Path.Combine(directory, id + ".part");
                NoLink(bytes);
                return d;
            }
        }
        meta = null; bytes = null;
        throw new NodeError("UPLOAD_NOT_FOUND");
    }
    private static string DigestFile(string path) {
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return Wire.Hex(sha.ComputeHash(stream));
    }
    /// <summary>
    /// Every NodeError becomes {ok:false, error:code}. Any other exception, including a missing
    /// key, is reported only as FILE_OPERATION_REFUSED.
    /// </summary>
    public static Dictionary<string, object> Handle(Dictionary<string, object> payload) {
        lock (Gate) {
            try { return Execute(payload); }
            catch (NodeError ex) { return Wire.Obj("ok", false, "error", ex.Code); }
            catch (Exception) { return Wire.Obj("ok", false, "error", "FILE_OPERATION_REFUSED"); }
        }
    }
    /// <summary>
    /// Indexing payload["args"] throws when it is absent, and Handle turns that into
    /// FILE_OPERATION_REFUSED.
    /// </summary>
    private static Dictionary<string, object> Execute(Dictionary<string, object> payload) {
        string op = Text(payload, "op");
        var args=Wire.Map(payload["args"]);
        if (op == "roots") {
            var roots = new List<object>();
            foreach (var pair in Read(Policy)) {
                // Each root is re-validated, so one failing root makes the whole listing fail.
                var value = Root(pair.Key, false);
                roots.Add(Wire.Obj("root_id", pair.Key, "name", Path.GetFileName(Text(value, "path")), "path", Text(value,"path"), "writable", value["writable"]));
            }
            return Wire.Obj("ok", true, "roots", roots);
        }
        // The root and destination come from the stored record, not from args. The destination is
        // resolved again so the path rules apply at chunk and commit time.
        if (op == "upload_chunk" || op == "upload_commit") {
            string meta, bytes; var d = Upload(Text(args,"upload_id"), out meta, out bytes);
            var root = Root(Text(d,"root_id"), true);
            string dest = Resolve(root, Text(d,"path"), false);
            long total = Number(d,"total_bytes", 4294967296);
            if (op == "upload_chunk") {
                byte[] data;
                try { data = Convert.FromBase64String(Text(args,"data_b64")); } catch { throw new NodeError("INVALID_FILE_CHUNK"); }
                long offset = Number(args,"offset",4294967296);
                // A chunk holds 1 to 262144 bytes, must end within total, and must hash to args
                // sha256. Example: total 1000 with offset 900 and 200 bytes ends at 1100, so it is
                // refused.
                if (data.Length == 0 || data.Length > 262144 || offset + data.Length > total || Wire.Sha(data) != Text(args,"sha256")) throw new NodeError("INVALID_FILE_CHUNK");
                if (Text(d,"state") == "complete") throw new NodeError("UPLOAD_ALREADY_COMPLETE");
                using (var f = new FileStream(bytes, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                    // A chunk that starts inside the data already written is a replay. It must fit
                    // entirely inside the file and match it byte for byte, and nothing is written.
                    if (offset < f.Length) {
                        if (offset + data.Length > f.Length) throw new NodeError("UPLOAD_OFFSET_MISMATCH");
                        f.Position = offset;
                        for (int i=0;i<data.Length;i++) if (f.ReadByte()!=data[i]) throw new NodeError("UPLOAD_REPLAY_CHANGED");
                        return Wire.Obj("ok",true,"received_bytes",f.Length,"replay",true);
                    }
                    // New data only appends at the current end, so chunks arrive in order with no
                    // gaps.
                    if (offset != f.Length) throw new NodeError("UPLOAD_OFFSET_MISMATCH");
                    f.Write(data,0,data.Length); f.Flush(true);
                    return Wire.Obj("ok",true,"received_bytes",f.Length);
                }
            }
            // A repeated commit succeeds only while the destination still has the recorded digest.
            if (Text(d,"state")=="complete") {
                if (!File.Exists(dest)||DigestFile(dest)!=Text(d,"sha256")) throw new NodeError("UPLOAD_COMPLETION_CHANGED");
                return Wire.Obj("ok",true,"path",Text(d,"path"),"replay",true);
            }
            if (File.Exists(dest)||Directory.Exists(dest)) throw new NodeError("DESTINATION_EXISTS");
            if (new FileInfo(bytes).Length!=total||DigestFile(bytes)!=Text(d,"sha256")) throw new NodeError("UPLOAD_INCOMPLETE_OR_DIGEST_MISMATCH");
            NoLink(dest);
            File.Move(bytes, dest);
            // The record is marked complete only after the move has succeeded.
            d["state"]="complete"; Write(meta,d);
            return Wire.Obj("ok",true,"path",Text(d,"path"),"sha256",Text(d,"sha256"));
        }
        // list and read work on read-only roots. An unknown op still passes Root and Resolve
        // before UNSUPPORTED_FILE_OPERATION is thrown.
        bool write = op == "mkdir" || op == "rename" || op == "trash" || op == "upload_begin";
        var rootInfo = Root(Text(args, "root_id"), write);
        string path = Resolve(rootInfo, Text(args, "path"), op == "list");
        if (op == "list") {
            var entries = new List<object>(); int count = 0; bool truncated = false;
            foreach (var entry in Directory.EnumerateFileSystemEntries(path)) {
                // At most 200 entries are examined, and finding a 201st sets truncated. Entries
                // hidden by the Resolve check below still count toward the 200.
                if (count++ >= 200) { truncated = true; break; }
                string name = Path.GetFileName(entry);
                try {
                    // Each child is re-resolved, so ".dramelix-" folders, key-like names and links
                    // are silently left out. Path "" gives "name", and "docs" gives "docs/name".
                    Resolve(rootInfo, (Text(args,"path").Length==0?"":Text(args,"path")+"/") + name, false);
                } catch { continue; }
                bool directory=Directory.Exists(entry);
                // Directories report 0 bytes. Times are UTC in round-trip "o" format.
                entries.Add(Wire.Obj("name",name,"directory",directory,"bytes",directory?0L:new FileInfo(entry).Length,"modified_at",File.GetLastWriteTimeUtc(entry).ToString("o")));
            }
            return Wire.Obj("ok",true,"entries",entries,"truncated",truncated);
        }
        if (op == "read") {
            // length must be 1..262144. An offset equal to the file length returns empty data.
            long offset=Number(args,"offset",4294967296), length=Number(args,"length",262144); if (length<1) throw new NodeError("INVALID_FILE_NUMBER");
            using (var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                if (offset>f.Length) throw new NodeError("FILE_OFFSET_MISMATCH");
                // Reads min(length, remaining), so the int cast always fits. Example: a 1000-byte
                // file with offset 900 and length 262144 reads 100 bytes.
                long total=f.Length; f.Position=offset; byte[] data=new byte[(int)Math.Min(length,total-offset)]; int totalRead=0,got;
                while(totalRead<data.Length&&(got=f.Read(data,totalRead,data.Length-totalRead))>0)totalRead+=got;
                // A short read means the file shrank after its length was taken.
                if(totalRead!=data.Length)throw new NodeError("FILE_CHANGED_DURING_READ");
                return Wire.Obj("ok",true,"offset",offset,"total_bytes",total,"data_b64",Convert.ToBase64String(data),"sha256",Wire.Sha(data),"modified_at",File.GetLastWriteTimeUtc(path).ToString("o"));
            }
        }
        // Creates only one level, because the parent must already exist.
        if (op=="mkdir") { if(File.Exists(path)||Directory.Exists(path))throw new NodeError("DESTINATION_EXISTS"); if(!Directory.Exists(Path.GetDirectoryName(path)))throw new NodeError("PARENT_DIRECTORY_MISSING"); Directory.CreateDirectory(path); return Wire.Obj("ok",true); }
        // The destination is resolved under the same root with the same rules, and an existing
        // item is never overwritten.
        if (op=="rename") { string dest=Resolve(rootInfo,Text(args,"destination"),false); if(File.Exists(dest)||Directory.Exists(dest))throw new NodeError("DESTINATION_EXISTS"); if(Directory.Exists(path))Directory.Move(path,dest); else File.Move(path,dest); return Wire.Obj("ok",true); }
        if (op=="trash") {
            // Items are moved, not deleted, into a folder named by a fresh GUID. That folder
            // cannot be reached by path because of the ".dramelix-" rule.
            string cache=Path.Combine(Text(rootInfo,"path"),".dramelix-trash"); NoLink(cache); Directory.CreateDirectory(cache);
            // The returned trash_id is the only handle to the moved item.
            string id=Guid.NewGuid().ToString("D"), dest=Path.Combine(cache,id);
            if(Directory.Exists(path))Directory.Move(path,dest); else File.Move(path,dest);
            return Wire.Obj("ok",true,"retained",true,"trash_id",id);
        }
        if (op=="upload_begin") {
            long total=Number(args,"total_bytes",4294967296); string digest=Text(args,"sha256");
            // Only 64 lowercase hex characters are accepted as the digest.
            if(!System.Text.RegularExpressions.Regex.IsMatch(digest,"^[a-f0-9]{64}$"))throw new NodeError("INVALID_FILE_DIGEST");
            if(File.Exists(path)||Directory.Exists(path)||!Directory.Exists(Path.GetDirectoryName(path)))throw new NodeError("DESTINATION_EXISTS_OR_PARENT_MISSING");
            string directory=UploadDirectory(rootInfo), id=Wire.Uuid(Text(args,"upload_id"));
            string meta=Path.Combine(directory,id+".json"), bytes=Path.Combine(directory,id+".part");
            if(File.Exists(meta)){
                // Beginning the same upload_id again must repeat the original root_id, path,
                // digest and size exactly. It then reports progress, or total once the .part has
                // been moved by commit.
                var existing=Read(meta); if(Text(existing,"root_id")!=Text(args,"root_id")||Text(existing,"path")!=Text(args,"path")||Text(existing,"sha256")!=digest||Number(existing,"total_bytes",4294967296)!=total)throw new NodeError("UPLOAD_REPLAY_CHANGED");
                return Wire.Obj("ok",true,"upload_id",id,"received_bytes",File.Exists(bytes)?new FileInfo(bytes).Length:total,"replay",true);
            }
            // If 8 .part files already exist, the count reaches 8 and the call is refused. With 7,
            // a new upload is allowed, so at most 8 can exist.
            int count=0; foreach(var _ in Directory.EnumerateFiles(directory,"*.part"))if(++count>=8)throw new NodeError("TOO_MANY_INCOMPLETE_UPLOADS");
            // The destination drive must have total plus 512 MiB free.
            var drive=new DriveInfo(Path.GetPathRoot(path)); if(drive.AvailableFreeSpace<total+(512L*1024L*1024L))throw new NodeError("INSUFFICIENT_FILE_SPACE");
            // The empty .part file is created before its record, and CreateNew refuses an existing
            // one.
            using(var f=new FileStream(bytes,FileMode.CreateNew,FileAccess.Write,FileShare.None))f.Flush(true);
            Write(meta,Wire.Obj("root_id",Text(args,"root_id"),"path",Text(args,"path"),"total_bytes",total,"sha256",digest,"state","receiving"));
            return Wire.Obj("ok",true,"upload_id",id,"received_bytes",0);
        }
        throw new NodeError("UNSUPPORTED_FILE_OPERATION");
    }
}
