using System;
using System.Collections.Generic;
using System.IO;
using Dramelix.LegacyNode;

// The panels run on one UI thread at a time, and the tests share the user's registry and folders.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// An ICloudTransport of the tests' own: it records each call and answers from the test's function.
/// </summary>
sealed class FakeCloud : ICloudTransport {
 public readonly List<string> Calls = new List<string>();
 public readonly List<Dictionary<string,object>> Bodies = new List<Dictionary<string,object>>();
 public Func<string,string,Dictionary<string,object>,string,Dictionary<string,object>,object> Answer;
 public object Request(string origin,string method,string path,Dictionary<string,object> body,string bearer,Dictionary<string,object> identity){
  lock(Calls){ Calls.Add(method+" "+path); Bodies.Add(body); }
  return Answer(method,path,body,bearer,identity);
 }
 public int Count(string call){ lock(Calls) return Calls.FindAll(c=>c==call).Count; }
 public static string TempRoot(){ var root=Path.Combine(Path.GetTempPath(),"dramelix-test-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); return root; }
}
