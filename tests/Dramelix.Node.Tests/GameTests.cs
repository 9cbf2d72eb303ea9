using System;
using System.IO;
using System.IO.Compression;
using Dramelix.LegacyNode;
using Xunit;

/// <summary>
/// Local files added to a stopped managed server, in a games folder of the test's own.
/// </summary>
public class GameTests {
 [Fact]
 public void AddingFilesChecksEveryResourceNameBeforeAnythingIsWritten(){
  var games=FakeCloud.TempRoot(); ManagedGames.RootOverride=games;
  try{
   var id=Guid.NewGuid().ToString(); var root=Path.Combine(games,id); Directory.CreateDirectory(root);
   File.WriteAllText(Path.Combine(root,"managed.json"),Wire.Json(Wire.Obj("serverId",id,"adapter","fivem","pid",0)));
   File.WriteAllText(Path.Combine(root,"server.cfg"),"");
   string good=Path.Combine(games,"base.zip"), spaced=Path.Combine(games,"my pack.zip");
   foreach(var file in new[]{good,spaced})
    using(var zip=ZipFile.Open(file,ZipArchiveMode.Create))using(var manifest=new StreamWriter(zip.CreateEntry("fxmanifest.lua").Open()))manifest.Write("fx_version 'cerulean'");
   Assert.Throws<InvalidOperationException>(()=>ManagedGames.AddLocalFiles(id,new[]{good,spaced}));
   Assert.False(Directory.Exists(Path.Combine(root,"resources")));
   ManagedGames.AddLocalFiles(id,new[]{good});
   Assert.True(File.Exists(Path.Combine(root,"resources","base","fxmanifest.lua")));
   Assert.Equal("ensure base\n",File.ReadAllText(Path.Combine(root,"server.cfg")));
  }finally{ ManagedGames.RootOverride=null; }
 }
}
