/*
 * Installs, starts, stops and checks game servers for the `minecraft` and `fivem` adapters, each
 * under its own directory named by a GUID. Handle takes a request payload, checks the id and
 * adapter, and sends it to Install or Lifecycle, turning every exception into the same dictionary
 * shape that Result builds. Install writes managed.json last, and State, Lifecycle, SaveFiveMKey
 * and AddLocalFiles read it back as the record of identity, stored digests and the launched
 * process. Handle, SaveFiveMKey and AddLocalFiles run under the static Gate lock. Root and
 * Confined keep file paths inside the server directory and refuse reparse points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;

public static class ManagedGames {
    /// <summary>
    /// Monitor shared by Handle, SaveFiveMKey and AddLocalFiles, so installs, imports and launches
    /// never overlap in this process, even for different servers.
    /// </summary>
    static readonly object Gate = new object();
    /// <summary>
    /// Processes started by this instance, keyed by server id. Only these have a redirected
    /// standard input, which a graceful stop needs. A process found only through the pid in
    /// managed.json cannot be stopped by Lifecycle.
    /// </summary>
    static readonly Dictionary<string, Process> Running=new Dictionary<string,Process>();
    /// <summary>
    /// The same scope is passed to Protect in SaveFiveMKey and to Unprotect when Lifecycle starts
    /// the `fivem` server.
    /// </summary>
    public static DataProtectionScope SecretScope=DataProtectionScope.CurrentUser;
    /// <summary>
    /// Replaces only the default base folder under local application data. Root still appends the
    /// canonical GUID folder under it.
    /// </summary>
    public static string RootOverride=null;
    /// <summary>
    /// When set, PrivateAcl grants this SID Read, or Full Control in place of the current user when
    /// the process runs as LocalService.
    /// </summary>
    public static SecurityIdentifier PrivateAclWorkerSid=null;
    public static SecurityIdentifier PrivateAclOwnerSid=null;
    /// <summary>
    /// A 1 MiB limit on JSON text, which applies to managed.json and to the serialized plan
    /// context.
    /// </summary>
    static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=1048576};
    /// <summary>
    /// A null or non-dictionary value becomes an empty dictionary, so later Text and Number lookups
    /// return their defaults instead of throwing.
    /// </summary>
    static Dictionary<string,object> Map(object value){return value as Dictionary<string,object> ?? new Dictionary<string,object>();}
    /// <summary>
    /// A missing key gives "". Values that are present are converted, so a JSON number 25565 reads
    /// as "25565".
    /// </summary>
    static string Text(Dictionary<string,object> obj,string key){return obj.ContainsKey(key)?Convert.ToString(obj[key]):"";}
    /// <summary>
    /// Parses through Text, so a number and a numeric string both work. "8.5", true or a missing
    /// key fall back: {"port":true} reads as "True" and returns the fallback.
    /// </summary>
    static int Number(Dictionary<string,object> obj,string key,int fallback){int parsed;return int.TryParse(Text(obj,key),out parsed)?parsed:fallback;}
    /// <summary>
    /// Only a real boolean true counts. The string "true" or the number 1 returns false.
    /// </summary>
    static bool Yes(Dictionary<string,object> obj,string key){return obj.ContainsKey(key)&&obj[key] is bool&&(bool)obj[key];}
    /// <summary>
    /// Every response has the same keys. error repeats note only when ok is false, players is
    /// always null, and gameplayQualified is always false.
    /// </summary>
    static Dictionary<string,object> Result(bool ok,string health,string note,int? pid=null){return new Dictionary<string,object>{{"ok",ok},{"health",health},{"logs",note},{"error",ok?"":note},{"pid",pid},{"players",null},{"extra",new Dictionary<string,object>{{"gameplayQualified",false}}}};}

    /// <summary>
    /// The id must parse as a GUID and is reformatted in lowercase "D" form, so braced or uppercase
    /// ids map to the same folder. The whole path chain is checked for reparse points before
    /// anything is created.
    /// </summary>
    public static string Root(string id){Guid canonical;if(!Guid.TryParse(id,out canonical))throw new InvalidOperationException("Invalid canonical server ID");string basePath=RootOverride??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Dramelix","Node","games");string full=Path.Combine(Path.GetFullPath(basePath),canonical.ToString("D"));AssertNoReparse(full);return full;}
    /// <summary>
    /// Walks from the path up to the volume root and checks only elements that already exist.
    /// Missing tail folders are skipped, so it can run before a directory is created.
    /// </summary>
    static void AssertNoReparse(string full){string current=Path.GetFullPath(full);while(!String.IsNullOrEmpty(current)){if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Reparse point refused");string parent=Path.GetDirectoryName(current);if(parent==current)break;current=parent;}}
    /// <summary>
    /// Lowercase hex SHA-256 with no separators, always 64 characters.
    /// </summary>
    static string Digest(byte[] bytes){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Streams the file, so large artifacts are not loaded whole. The lowercase output matters
    /// where stored digests are compared case-sensitively, as in Lifecycle and ExtractSevenZip.
    /// </summary>
    public static string FileDigest(string file){using(SHA256 sha=SHA256.Create())using(var stream=File.OpenRead(file))return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Quotes every argument using the Windows command-line escaping rules. Backslashes before a
    /// quote are doubled plus one, and trailing backslashes are doubled before the closing quote.
    /// Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    static string Quote(string arg){StringBuilder sb=new StringBuilder("\"");int pending=0;foreach(char c in arg){if(c=='\\'){pending++;continue;}if(c=='"'){sb.Append('\\',pending*2+1);sb.Append(c);}else{sb.Append('\\',pending);sb.Append(c);}pending=0;}sb.Append('\\',pending*2);sb.Append('"');return sb.ToString();}
    static string Args(IEnumerable<string> args){List<string> quoted=new List<string>();foreach(string arg in args)quoted.Add(Quote(arg));return String.Join(" ",quoted);}
    /// <summary>
    /// Rejects drive or stream colons, NUL, line breaks and rooted paths. Each segment must not be
    /// empty, "." or "..", end in a dot or space, or be a device name even with an extension
    /// ("nul.txt"). The result must lie strictly under root, compared case-insensitively, and no
    /// existing element from the volume root down may be a reparse point. Example:
    /// "resources/x/fxmanifest.lua" resolves to root\resources\x\fxmanifest.lua, while "a//b" and
    /// "../x" throw.
    /// </summary>
    public static string Confined(string root,string relative){if(String.IsNullOrWhiteSpace(relative)||relative.IndexOfAny(new[]{':','\0','\r','\n'})>=0||Path.IsPathRooted(relative))throw new InvalidOperationException("Unsafe relative file");string normalized=relative.Replace('\\','/').TrimEnd('/');foreach(string part in normalized.Split('/')){if(part==".."||part=="."||part.Length==0||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)",RegexOptions.IgnoreCase))throw new InvalidOperationException("Unsafe Windows file name");}string candidate=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!candidate.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("File escapes managed root");AssertNoReparse(candidate);string current=Path.GetFullPath(root);if(Directory.Exists(current)&&((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0))throw new InvalidOperationException("Reparse point refused");string relativeTail=candidate.Substring(current.Length).TrimStart(Path.DirectorySeparatorChar);foreach(string part in relativeTail.Split(Path.DirectorySeparatorChar)){current=Path.Combine(current,part);if((File.Exists(current)||Directory.Exists(current))&&((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0))throw new InvalidOperationException("Reparse point refused");}return candidate;}
    /// <summary>
    /// Resets an existing file to the private ACL before WritePrivate replaces it.
    /// </summary>
    static void PrivateFile(string path){File.SetAccessControl(path,PrivateAcl());}
    /// <summary>
    /// The key must be 15 to 256 letters, digits, underscores or hyphens, and the server must
    /// already be installed. The key is stored only in DPAPI-protected form in cfx-license.dpapi.
    /// </summary>
    public static void SaveFiveMKey(string id,string key){
        lock(Gate){
            if(!Regex.IsMatch(key??"","^[A-Za-z0-9_-]{15,256}$"))throw new InvalidOperationException("Enter the Cfx.re license key locally");
            string root=Root(id);
            if(!File.Exists(Path.Combine(root,"managed.json")))throw new InvalidOperationException("Install the server before saving its local license key");
            string file=Path.Combine(root,"cfx-license.dpapi");
            WritePrivate(file,ProtectedData.Protect(Encoding.UTF8.GetBytes(key),null,SecretScope));
        }
    }
    /// <summary>
    /// Writes a uniquely named temporary file created with the private ACL and write-through,
    /// flushes it to disk, then moves or replaces it onto the final name. The content is complete
    /// on disk before it takes that name.
    /// </summary>
    static void WritePrivate(string file,byte[] bytes){
        string temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        using(var stream=new FileStream(temp,FileMode.CreateNew,FileSystemRights.Write,FileShare.None,4096,FileOptions.WriteThrough,PrivateAcl())){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
        if(File.Exists(file)){PrivateFile(file);File.Replace(temp,file,null);}else File.Move(temp,file);
    }
    /// <summary>
    /// Turns inheritance off and drops inherited rules. Example: running as LocalService with a
    /// worker SID set, the worker gets Full Control and no separate rule is added for LocalService.
    /// Under any other account, the current user gets Full Control and the worker gets Read. The
    /// owner SID, if set, and LocalSystem always get Full Control.
    /// </summary>
    static FileSecurity PrivateAcl(){FileSecurity acl=new FileSecurity();acl.SetAccessRuleProtection(true,false);SecurityIdentifier current=WindowsIdentity.GetCurrent().User;bool workerIsCurrent=PrivateAclWorkerSid!=null&&current.IsWellKnown(WellKnownSidType.LocalServiceSid);acl.AddAccessRule(new FileSystemAccessRule(workerIsCurrent?PrivateAclWorkerSid:current,FileSystemRights.FullControl,AccessControlType.Allow));if(PrivateAclWorkerSid!=null&&!workerIsCurrent)acl.AddAccessRule(new FileSystemAccessRule(PrivateAclWorkerSid,FileSystemRights.Read,AccessControlType.Allow));if(PrivateAclOwnerSid!=null)acl.AddAccessRule(new FileSystemAccessRule(PrivateAclOwnerSid,FileSystemRights.FullControl,AccessControlType.Allow));acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),FileSystemRights.FullControl,AccessControlType.Allow));return acl;}
    /// <summary>
    /// Accepts only absolute https URLs with no user info, query or fragment, whose lowercased host
    /// is one of four fixed names. Anything else throws before any request is made.
    /// </summary>
    public static void OfficialUrl(string url){Uri uri;if(!Uri.TryCreate(url,UriKind.Absolute,out uri)||uri.Scheme!="https"||!String.IsNullOrEmpty(uri.UserInfo)||!String.IsNullOrEmpty(uri.Fragment)||!String.IsNullOrEmpty(uri.Query))throw new InvalidOperationException("Pinned official HTTPS artifact required");string host=uri.DnsSafeHost.ToLowerInvariant();if(host!="runtime.fivem.net"&&host!="maven.minecraftforge.net"&&host!="piston-data.mojang.com"&&host!="launcher.mojang.com")throw new InvalidOperationException("Artifact host is not an approved publisher");}
    /// <summary>
    /// Checks the URL and the 64-hex digest before any network access. The target is opened with
    /// CreateNew, so an existing artifact.download aborts the download. A file whose digest does
    /// not match is left on disk.
    /// </summary>
    static void Download(string url,string file,string expected){
        OfficialUrl(url);
        if(!Regex.IsMatch(expected??"","^[0-9a-fA-F]{64}$"))throw new InvalidOperationException("Artifact SHA256 required");
        // ServicePointManager is process-wide, so this also changes TLS for any other web request
        // in the process.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url);
        // Redirects are off, so any 3xx answer is not 200 and is refused by the status check
        // below. The host that passed OfficialUrl is the one that must serve the file.
        request.AllowAutoRedirect=false;request.Proxy=null;request.Timeout=30000;request.ReadWriteTimeout=30000;request.UserAgent="Dramelix-Node/0.4";
        using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){
            // An unknown length (-1) passes this header check. The running total below enforces
            // the same 1 GiB limit on the actual bytes.
            if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>1073741824L)throw new InvalidOperationException("Artifact download refused");
            using(Stream input=response.GetResponseStream())using(FileStream output=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] buffer=new byte[65536];int read;long total=0;while((read=input.Read(buffer,0,buffer.Length))>0){total+=read;if(total>1073741824L)throw new InvalidOperationException("Artifact exceeds limit");output.Write(buffer,0,read);}}
        }
        // Case-insensitive because the caller's expected digest may be uppercase hex, while
        // FileDigest returns lowercase.
        if(!String.Equals(FileDigest(file),expected,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Artifact checksum mismatch; partial installation preserved");
    }
    /// <summary>
    /// Runs a child process and returns its stdout and stderr merged into one string, limited to
    /// 1,048,576 characters. Standard input is closed at once, so a prompting child reads end of
    /// input. The child is killed after timeout milliseconds, and a nonzero exit code throws.
    /// </summary>
    static string Capture(string exe,string[] args,string cwd,int timeout){
        ProcessStartInfo psi=new ProcessStartInfo(exe,Args(args)){WorkingDirectory=cwd,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true};
        StringBuilder output=new StringBuilder();object outputGate=new object();bool overflow=false;
        ManualResetEvent[] drains={new ManualResetEvent(false),new ManualResetEvent(false)};
        using(Process process=new Process{StartInfo=psi}){
            if(!process.Start())throw new InvalidOperationException("Installer did not start");
            process.StandardInput.Close();
            StreamReader[] readers={process.StandardOutput,process.StandardError};
            // index is copied so each closure reads its own stream. A chunk that would pass the
            // limit is dropped and the overflow flag set, but reading continues, so the child is
            // not blocked on a full pipe.
            for(int i=0;i<2;i++){int index=i;ThreadPool.QueueUserWorkItem(delegate{try{char[] b=new char[4096];int n;while((n=readers[index].Read(b,0,b.Length))>0){lock(outputGate){if(output.Length+n>1048576)overflow=true;else output.Append(b,0,n);}}}catch{}finally{drains[index].Set();}});}
            if(!process.WaitForExit(timeout)){try{process.Kill();}catch{}throw new InvalidOperationException("Installer timed out; partial directory preserved");}
            // After the child exits, the readers get 3 s to reach end of stream. If they don't,
            // the streams are closed to unblock them and the run fails.
            if(!WaitHandle.WaitAll(drains,3000)){foreach(StreamReader reader in readers){try{reader.Close();}catch{}}throw new InvalidOperationException("Installer output did not close; partial installation preserved");}
            foreach(ManualResetEvent drain in drains)drain.Dispose();
            if(overflow)throw new InvalidOperationException("Installer or archive inventory output exceeds limit");
            if(process.ExitCode!=0)throw new InvalidOperationException("Installer failed; inspect private node logs");
        }
        return output.ToString();
    }
    /// <summary>
    /// The Java path must be absolute, exist and be named java.exe. Before Windows 10 only major 8
    /// is allowed. The -version text, captured from the combined streams, must show "1.8." for
    /// major 8, or for example "17." or "17"" for major 17.
    /// </summary>
    static void CheckJava(string java,int major,string cwd){
        if(!Path.IsPathRooted(java)||!File.Exists(java)||!String.Equals(Path.GetFileName(java),"java.exe",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Choose an installed Java executable on this node");
        if(Environment.OSVersion.Version.Major<10&&major!=8)throw new InvalidOperationException("Windows 7 profile requires Java 8; modern Java is not qualified here");
        string version=Capture(java,new[]{"-version"},cwd,15000);
        if(!Regex.IsMatch(version,major==8?"version \\\"1\\.8\\.":"version \\\""+major+"[.\\\"]"))throw new InvalidOperationException("Java version differs from deployment profile");
    }
    /// <summary>
    /// Makes two passes. The first validates every entry before anything is written: confined path,
    /// no case-insensitive duplicate target, no Unix symbolic-link mode in the high 16 bits, at
    /// most 30000 entries and 4 GiB declared uncompressed. The second pass creates directories for
    /// names ending in "/" and writes files with CreateNew, so an existing file aborts extraction.
    /// </summary>
    public static void ExtractZip(string archive,string dest){
        using(ZipArchive zip=ZipFile.OpenRead(archive)){
            long total=0;HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(ZipArchiveEntry entry in zip.Entries){string target=Confined(dest,entry.FullName);if(!seen.Add(target)||((entry.ExternalAttributes>>16)&61440)==40960)throw new InvalidOperationException("Duplicate or linked archive member");total+=entry.Length;if(total>4294967296L||zip.Entries.Count>30000)throw new InvalidOperationException("Archive exceeds expanded limit");}
            foreach(ZipArchiveEntry entry in zip.Entries){string target=Confined(dest,entry.FullName);if(entry.FullName.EndsWith("/"))Directory.CreateDirectory(target);else{Directory.CreateDirectory(Path.GetDirectoryName(target));using(Stream input=entry.Open())using(FileStream output=new FileStream(target,FileMode.CreateNew))input.CopyTo(output);}}
        }
    }
    /// <summary>
    /// Uses the 7za.exe next to the application only if its digest equals the trimmed text of
    /// 7za.sha256, compared case-sensitively, so the pinned value must be lowercase. The archive
    /// listing is validated entry by entry before the extract command runs.
    /// </summary>
    static void ExtractSevenZip(string archive,string dest){
        string baseDir=AppDomain.CurrentDomain.BaseDirectory;string extractor=Path.Combine(baseDir,"7za.exe");string pinned=Path.Combine(baseDir,"7za.sha256");
        if(!File.Exists(extractor)||!File.Exists(pinned)||FileDigest(extractor)!=File.ReadAllText(pinned).Trim())throw new InvalidOperationException("Packaged extractor missing or changed");
        string inventory=Capture(extractor,new[]{"l","-slt",archive},baseDir,60000);
        // Lines before the first dashed separator describe the archive file itself, including its
        // own Path line, so parsing starts there.
        int start=inventory.IndexOf("----------",StringComparison.Ordinal);if(start<0)throw new InvalidOperationException("Archive inventory missing");
        int count=0;long total=0;HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(string raw in inventory.Substring(start).Split('\n')){string line=raw.TrimEnd('\r');
            // Every listed path must resolve inside dest and be unique ignoring case, and there
            // may be at most 30000 paths.
            if(line.StartsWith("Path = ")&&(!seen.Add(Confined(dest,line.Substring(7)))||++count>30000))throw new InvalidOperationException("Duplicate or oversized archive");
            if(line.StartsWith("Symbolic Link = ")||line.StartsWith("Hard Link = ")||line.StartsWith("Reparse = "))throw new InvalidOperationException("Archive links refused");
            // A Size line that is empty or not a number aborts. Sizes are summed against the same
            // 4 GiB limit as ExtractZip.
            if(line.StartsWith("Size = ")){long size;if(!long.TryParse(line.Substring(7),out size)||size<0||(total+=size)>4294967296L)throw new InvalidOperationException("Archive exceeds expanded limit");}
        }
        if(count==0)throw new InvalidOperationException("Empty runtime archive");
        // -y answers overwrite prompts. Quote wraps "-o"+dest as one argument, so a destination
        // containing spaces stays intact.
        Capture(extractor,new[]{"x","-y","-o"+dest,archive},baseDir,180000);
    }
    /// <summary>
    /// SHA-256 of the JSON form of ctx. Identical content in the same key order gives the same
    /// digest.
    /// </summary>
    static string PlanDigest(Dictionary<string,object> ctx){return Digest(Encoding.UTF8.GetBytes(Json.Serialize(ctx)));}
    /// <summary>
    /// FreePhysicalMemory is in KiB, so it is multiplied by 1024 to get bytes, and only the first
    /// row is read. ram must be 512 to 32768 MiB, and free memory must cover ram plus 2048 MiB. For
    /// ram 8192 that is 10240 MiB, or 10737418240 bytes. If no row comes back, free stays 0 and the
    /// check fails.
    /// </summary>
    static void Headroom(int ram){long free=0;using(ManagementObjectSearcher searcher=new ManagementObjectSearcher("SELECT FreePhysicalMemory FROM Win32_OperatingSystem"))foreach(ManagementObject item in searcher.Get()){free=Convert.ToInt64(item["FreePhysicalMemory"])*1024L;item.Dispose();break;}if(ram<512||ram>32768||free<(ram+2048L)*1048576L)throw new InvalidOperationException("Insufficient node memory with a 2048 MiB foreground reserve");}
    /// <summary>
    /// The server must report "stopped", so a pending-launch marker also blocks imports. The whole
    /// plan is built before any write, so a validation failure leaves the tree untouched. Extension
    /// picks the target: .zs to scripts/, .zip to resources/ without its suffix, and anything else
    /// to mods/. Targets must be new and distinct. Example: my-res.zip becomes resources/my-res,
    /// whose name must match letters, digits, underscores or hyphens, at most 80 characters.
    /// </summary>
    public static void AddLocalFiles(string id,string[] files){lock(Gate){string root=Root(id);var state=State(root);Dictionary<string,object> pre=Lifecycle(id,Text(state,"adapter"),"health",new Dictionary<string,object>());if(Text(pre,"health")!="stopped")throw new InvalidOperationException("Stop the managed server before adding files");if(files==null||files.Length==0||files.Length>50)throw new InvalidOperationException("Select between one and fifty local files");List<KeyValuePair<string,string>> plan=new List<KeyValuePair<string,string>>();HashSet<string> targets=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(string source in files){if(!File.Exists(source)||new FileInfo(source).Length>256L*1024*1024)throw new InvalidOperationException("Local file missing or larger than 256 MiB");AssertNoReparse(source);string ext=Path.GetExtension(source).ToLowerInvariant();string adapter=Text(state,"adapter");if(adapter=="minecraft"&&ext!=".jar"&&ext!=".zs")throw new InvalidOperationException("Minecraft accepts matching Forge jar mods or CraftTweaker zs scripts");if(adapter=="fivem"&&ext!=".zip")throw new InvalidOperationException("FiveM resources require a reviewed zip with fxmanifest.lua");string relative=(ext==".zs"?"scripts/":ext==".zip"?"resources/":"mods/")+Path.GetFileName(source);string target=Confined(root,ext==".zip"?relative.Substring(0,relative.Length-4):relative);if(File.Exists(target)||Directory.Exists(target)||!targets.Add(target))throw new InvalidOperationException("Existing mod, resource or script is preserved; choose a new filename");if(ext==".zip"&&!Regex.IsMatch(Path.GetFileName(target),"^[A-Za-z0-9_-]{1,80}$"))throw new InvalidOperationException("FiveM resource name must use letters, digits, underscores or hyphens");plan.Add(new KeyValuePair<string,string>(source,target));}
    // Items are applied in order, and nothing is rolled back. If a later item fails, earlier ones
    // stay imported.
    foreach(var item in plan){if(Path.GetExtension(item.Key).Equals(".zip",StringComparison.OrdinalIgnoreCase)){
        string resource=Path.GetFileName(item.Value);
        Directory.CreateDirectory(item.Value);ExtractZip(item.Key,item.Value);
        // The manifest must sit at the top of the extracted folder. On failure the extracted
        // folder is left in place.
        if(!File.Exists(Confined(item.Value,"fxmanifest.lua")))throw new InvalidOperationException("FiveM resource needs top-level fxmanifest.lua; partial import preserved");
        // Each imported resource adds an ensure line to server.cfg through Confined, so a reparse
        // point there refuses the write.
        File.AppendAllText(Confined(root,"server.cfg"),"ensure "+resource+"\n");
    }else{Directory.CreateDirectory(Path.GetDirectoryName(item.Value));File.Copy(item.Key,item.Value,false);if(FileDigest(item.Key)!=FileDigest(item.Value))throw new InvalidOperationException("Local file checksum changed during import");}}
    // Overwritten on every import with the UTC time in round-trip format and the number of items
    // imported.
    File.WriteAllText(Confined(root,"last-import.json"),Json.Serialize(new{at=DateTime.UtcNow.ToString("o"),count=plan.Count,compatibilityQualified=false}));
    }}

    /// <summary>
    /// Validates digest, URL, kind for the adapter, 64-bit host, EULA flag, an empty root, the port
    /// and the Forge entry name, all before creating the directory. It then checks Java, records
    /// the plan digest, downloads the artifact, produces the runtime and writes the config.
    /// managed.json is written last, and its presence is what SaveFiveMKey and Lifecycle treat as
    /// installed.
    /// </summary>
    static Dictionary<string,object> Install(string id,string adapter,Dictionary<string,object> ctx){
        Dictionary<string,object> install=Map(ctx.ContainsKey("managed_install")?ctx["managed_install"]:null);
        string kind=Text(install,"kind");string sha=Text(install,"sha256");string url=Text(install,"url");string root=Root(id);
        if(!Regex.IsMatch(sha,"^[0-9a-fA-F]{64}$"))throw new InvalidOperationException("Artifact SHA256 required");
        OfficialUrl(url);
        if(adapter=="minecraft"&&kind!="forge-installer"&&kind!="minecraft-jar")throw new InvalidOperationException("Unsupported Minecraft installer");
        if(adapter=="fivem"&&kind!="fivem-7z")throw new InvalidOperationException("FiveM requires a pinned official Windows artifact");
        if(adapter=="fivem"&&!Environment.Is64BitOperatingSystem)throw new InvalidOperationException("FiveM requires a 64-bit Windows host");
        if(adapter=="minecraft"&&!Yes(install,"accept_eula"))throw new InvalidOperationException("Minecraft EULA acceptance required on this node");
        string metaPath=Path.Combine(root,"managed.json");
        // Once installation.pending is written the root is no longer empty, so a failed install
        // after that point blocks a retry here. A failed Java check leaves an empty root, which
        // still allows a retry.
        if(Directory.Exists(root)&&Directory.GetFileSystemEntries(root).Length>0)throw new InvalidOperationException("Managed server directory exists; reinstall refused to preserve worlds");
        // The default port is 25565 for `minecraft` and 30120 for `fivem`. Ports below 1024 are
        // refused.
        int port=Number(ctx,"port",adapter=="minecraft"?25565:30120);if(port<1024||port>65535)throw new InvalidOperationException("Invalid game port");
        if(kind=="forge-installer"&&!Regex.IsMatch(Text(install,"entry_jar"),"^forge-1\\.12\\.2-14\\.23\\.5\\.\\d+\\.jar$"))throw new InvalidOperationException("Legacy Forge 1.12.2 server entry required");
        Directory.CreateDirectory(root);
        if(adapter=="minecraft")CheckJava(Text(install,"java_exe"),Number(install,"java_major",8),root);
        // Written before the download, so a partly finished root keeps a record of the plan it was
        // started for.
        File.WriteAllText(Path.Combine(root,"installation.pending"),PlanDigest(ctx));
        string artifact=Path.Combine(root,"artifact.download");
        Download(url,artifact,sha);
        string entry="";
        if(kind=="forge-installer"){
            entry=Text(install,"entry_jar");
            if(!Regex.IsMatch(entry,"^forge-1\\.12\\.2-14\\.23\\.5\\.\\d+\\.jar$"))throw new InvalidOperationException("Legacy Forge 1.12.2 server entry required");
            // The installer runs in the root with up to 10 minutes, and must leave the declared
            // entry jar inside it.
            Capture(Text(install,"java_exe"),new[]{"-jar",artifact,"--installServer"},root,600000);
            if(!File.Exists(Confined(root,entry)))throw new InvalidOperationException("Forge installer did not produce the declared server jar");
        }else if(kind=="minecraft-jar"){
            entry="server.jar";File.Copy(artifact,Path.Combine(root,entry),false);
        }else{
            // The official archive is unpacked into root\runtime and must contain FXServer.exe at
            // its top level.
            string runtime=Path.Combine(root,"runtime");Directory.CreateDirectory(runtime);ExtractSevenZip(artifact,runtime);
            if(!File.Exists(Path.Combine(runtime,"FXServer.exe")))throw new InvalidOperationException("FXServer.exe missing from official artifact");
        }
        // Both adapters get mods and scripts folders, which AddLocalFiles imports into.
        Directory.CreateDirectory(Path.Combine(root,"mods"));Directory.CreateDirectory(Path.Combine(root,"scripts"));
        if(adapter=="minecraft"){
            File.WriteAllText(Path.Combine(root,"eula.txt"),"eula=true\n");
            // Uses the validated port and player_limit (default 8), with online mode and whitelist
            // on and remote console off.
            File.WriteAllText(Path.Combine(root,"server.properties"),"motd=DRABEBEX MINECRAFT SERVER\nserver-port="+port+"\nmax-players="+Number(ctx,"player_limit",8)+"\nonline-mode=true\nwhite-list=true\nenable-rcon=false\nlevel-name=world\n");
        }else{
            // Binds the port on all interfaces for TCP and UDP, and runs license.cfg, which
            // Lifecycle writes from the protected key at each start. It also ensures the bundled
            // spawn resource created below.
            File.WriteAllText(Path.Combine(root,"server.cfg"),"endpoint_add_tcp \"0.0.0.0:"+port+"\"\nendpoint_add_udp \"0.0.0.0:"+port+"\"\nsv_hostname \"DrabeBex RP FiveM\"\nsets sv_projectName \"DrabeBex RP\"\nsets sv_projectDesc \"Founder managed server\"\nsv_maxclients 8\nset onesync on\nexec license.cfg\nensure drabebex-spawn\n");
            string resource=Path.Combine(root,"resources","drabebex-spawn");Directory.CreateDirectory(resource);
            File.WriteAllText(Path.Combine(resource,"fxmanifest.lua"),"fx_version 'cerulean'\ngame 'gta5'\nclient_script 'client.lua'\n");
            // Client script for the bundled resource. It waits for the network session, loads and
            // applies a player model, revives the player at fixed coordinates and closes the
            // loading screens.
            File.WriteAllText(Path.Combine(resource,"client.lua"),"CreateThread(function()\n while not NetworkIsSessionStarted() do Wait(100) end\n local model=joaat('mp_m_freemode_01')\n RequestModel(model)\n while not HasModelLoaded(model) do Wait(100) end\n SetPlayerModel(PlayerId(),model)\n SetModelAsNoLongerNeeded(model)\n NetworkResurrectLocalPlayer(-1037.6,-2737.8,20.2,330.0,true,false)\n FreezeEntityPosition(PlayerPedId(),false)\n ShutdownLoadingScreen()\n ShutdownLoadingScreenNui()\nend)\n");
        }
        // The digest recorded for the launch check: the Java executable for `minecraft`,
        // FXServer.exe for `fivem`.
        string executable=adapter=="minecraft"?Text(install,"java_exe"):Path.Combine(root,"runtime","FXServer.exe");
    // ram defaults to 8192 for `fivem` and 2048 for `minecraft`. entrySha256 is empty for `fivem`,
    // since only `minecraft` checks an entry jar at start.
    var meta=new Dictionary<string,object>{{"schema",1},{"serverId",id},{"adapter",adapter},{"plan",PlanDigest(ctx)},{"kind",kind},{"entry",entry},{"java",Text(install,"java_exe")},{"port",port},{"ram",Number(ctx,"ram_mb",adapter=="fivem"?8192:2048)},{"artifactSha256",sha.ToLowerInvariant()},{"exeSha256",FileDigest(executable)},{"entrySha256",adapter=="minecraft"?FileDigest(Confined(root,entry)):""}};
    File.WriteAllText(metaPath,Json.Serialize(meta));
    return Result(true,"installed","Pinned runtime installed in a new node-owned directory; game launch is separate",null);
    }

    /// <summary>
    /// A live process counts as owned only if its UTC start ticks and main module path match what
    /// Lifecycle saved at launch, so a reused pid is not mistaken for the server. Any exception,
    /// such as access denied, means not owned.
    /// </summary>
    static bool Owns(Process process,Dictionary<string,object> state,string root){try{return !process.HasExited&&process.StartTime.ToUniversalTime().Ticks.ToString()==Text(state,"processStartTicks")&&string.Equals(Path.GetFullPath(process.MainModule.FileName),Text(state,"processExe"),StringComparison.OrdinalIgnoreCase);}catch{return false;}}

    /// <summary>
    /// A missing or unreadable managed.json throws a non-InvalidOperationException error, which
    /// Handle reports with its generic message.
    /// </summary>
    static Dictionary<string,object> State(string root){return Map(Json.DeserializeObject(File.ReadAllText(Confined(root,"managed.json"))));}
    /// <summary>
    /// Checks that the stored serverId and adapter match the request. It then looks for the process
    /// in Running, otherwise by the stored pid, and decides ownership. After that it serves health,
    /// players, stop or start.
    /// </summary>
    static Dictionary<string,object> Lifecycle(string id,string adapter,string op,Dictionary<string,object> ctx){
        string root=Root(id);
        Dictionary<string,object> state=State(root);
        if(Text(state,"serverId")!=id||Text(state,"adapter")!=adapter)throw new InvalidOperationException("Managed installation identity mismatch");
        Process process=null;
        if(Running.ContainsKey(id))process=Running[id];
        if(process==null&&Number(state,"pid",0)>0){try{process=Process.GetProcessById(Number(state,"pid",0));}catch{}}
    bool owned=process!=null&&Owns(process,state,root);
        // While launch.pending exists every operation returns ok=false, still reporting an owned
        // process as online, until the marker is removed.
        if(File.Exists(Confined(root,"launch.pending")))return Result(false,owned?"online":"unknown","Earlier launch outcome requires local reconciliation",owned?process.Id:(int?)null);
        if(op=="health"||op=="players")return Result(true,owned?"online":"stopped",owned?"Owned process observed; player count and gameplay unverified":"No owned process observed",owned?process.Id:(int?)null);
        if(op=="stop"){
            if(!owned)return Result(true,"stopped","No owned process to stop",null);
            // A process found only by pid has no redirected input in this instance, so it is
            // reported online and left running.
            if(!Running.ContainsKey(id))return Result(false,"online","Graceful control channel was lost after agent restart; manual recovery required",process.Id);
            // Sends "quit" for `fivem` and "stop" for `minecraft` on the console, then waits up to
            // 60 s.
            process.StandardInput.WriteLine(adapter=="fivem"?"quit":"stop");process.StandardInput.Flush();
            if(!process.WaitForExit(60000))return Result(false,"online","Graceful stop not confirmed; process was preserved",process.Id);
            // pid is reset to 0, so later calls skip the lookup by id.
            Running.Remove(id);state["pid"]=0;File.WriteAllText(Path.Combine(root,"managed.json"),Json.Serialize(state));return Result(true,"stopped","Owned game process stopped gracefully",null);
        }
        if(op!="start")throw new InvalidOperationException("This game operation is not supported by the legacy node");
        if(owned)return Result(true,"online","Owned process already running",process.Id);
        // `fivem` always needs at least 8192 MiB plus the 2048 MiB reserve, whatever ram is
        // stored.
        Headroom(adapter=="fivem"?Math.Max(8192,Number(state,"ram",8192)):Number(state,"ram",2048));
        // If anything accepts a loopback connection on the game port within 500 ms, the launch is
        // refused. A refused connection surfaces as AggregateException and is ignored. The
        // InvalidOperationException thrown inside is not caught here and propagates.
        int port=Number(state,"port",0);using(TcpClient probe=new TcpClient())try{var connecting=probe.ConnectAsync("127.0.0.1",port);if(connecting.Wait(500)&&probe.Connected)throw new InvalidOperationException("Port already in use; existing process will not be adopted");}catch(AggregateException){}
        string exe;string[] args;
        if(adapter=="minecraft"){exe=Text(state,"java");int ram=Number(state,"ram",2048);if(ram<512||ram>32768)throw new InvalidOperationException("Invalid memory allocation");args=new[]{"-Xmx"+ram+"M","-jar",Text(state,"entry"),"nogui"};}
        else{string protectedFile=Path.Combine(root,"cfx-license.dpapi");if(!File.Exists(protectedFile))throw new InvalidOperationException("Enter the Cfx.re license key locally before starting FiveM");
            string key=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(protectedFile),null,SecretScope));
            // license.cfg is rewritten from the decrypted key at every start, with the private
            // ACL, because server.cfg runs it.
            string licenseCfg=Path.Combine(root,"license.cfg");WritePrivate(licenseCfg,Encoding.UTF8.GetBytes("sv_licenseKey \""+key+"\"\n"));key=null;
            exe=Path.Combine(root,"runtime","FXServer.exe");
            args=new[]{"+exec","server.cfg"};}
        // The executable and, for `minecraft`, the entry jar must still match the digests recorded
        // at install time.
        AssertNoReparse(exe);if(!String.Equals(FileDigest(exe),Text(state,"exeSha256"),StringComparison.OrdinalIgnoreCase)||(adapter=="minecraft"&&FileDigest(Confined(root,Text(state,"entry")))!=Text(state,"entrySha256")))throw new InvalidOperationException("Installed executable or entry jar changed; review required before launch");
        ProcessStartInfo psi=new ProcessStartInfo(exe,Args(args)){WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
        process=new Process{StartInfo=psi};string log=Path.Combine(root,"server.out");
        object logGate=new object();
        if(File.Exists(Path.Combine(root,"launch.pending")))throw new InvalidOperationException("Earlier launch outcome requires local reconciliation");
        // The marker is written before Start. If Start throws, the marker stays, and every later
        // Lifecycle call reports that reconciliation is needed.
        File.WriteAllText(Path.Combine(root,"launch.pending"),DateTime.UtcNow.ToString("o"));
        // The pid, UTC start ticks and full exe path are saved at once, so Owns can recognize the
        // process after this instance restarts.
        process.Start();Running[id]=process;state["pid"]=process.Id;state["processStartTicks"]=process.StartTime.ToUniversalTime().Ticks.ToString();state["processExe"]=Path.GetFullPath(exe);File.WriteAllText(Path.Combine(root,"managed.json"),Json.Serialize(state));
        // Both streams are drained so the child never blocks on a full pipe. `fivem` output is
        // read and discarded. `minecraft` output is appended to server.out, and chunks are dropped
        // once the file reaches 10 MiB.
        foreach(var reader in new[]{process.StandardOutput,process.StandardError})ThreadPool.QueueUserWorkItem(delegate{char[] b=new char[4096];int n;try{while((n=reader.Read(b,0,b.Length))>0){if(adapter=="fivem")continue;lock(logGate){if(!File.Exists(log)||new FileInfo(log).Length<10485760)File.AppendAllText(log,new string(b,0,n));}}}catch{}});
        // The marker is removed after the reader threads are queued. The 800 ms pause catches a
        // process that exits right away.
        File.Delete(Path.Combine(root,"launch.pending"));Thread.Sleep(800);if(process.HasExited)return Result(false,"stopped","Game process exited; inspect the node's private server.out",null);
        return Result(true,"online","Owned process started; protocol and gameplay acceptance are separate",process.Id);
    }

    /// <summary>
    /// Runs under Gate. Root(id) rejects a non-GUID id before anything else. Only `minecraft` and
    /// `fivem` are accepted. Any InvalidOperationException is returned with its message, and any
    /// other failure gets a fixed generic message.
    /// </summary>
    public static Dictionary<string,object> Handle(Dictionary<string,object> payload){
    lock(Gate){try{
        string id=Text(payload,"server_id"),adapter=Text(payload,"adapter"),op=Text(payload,"op");Root(id);
        if(adapter!="minecraft"&&adapter!="fivem")throw new InvalidOperationException("Legacy node supports only Minecraft and FiveM game controls");
        Dictionary<string,object> ctx=Map(payload.ContainsKey("ctx")?payload["ctx"]:null);
        if(op=="install")return Install(id,adapter,ctx);
        return Lifecycle(id,adapter,op,ctx);
    }catch(InvalidOperationException ex){return Result(false,"",ex.Message);}catch{return Result(false,"","Node operation failed; inspect local compatibility and installation state");}}}
}
