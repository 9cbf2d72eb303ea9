using System;
using System.IO;
using Dramelix.LegacyNode;
using Microsoft.Win32;
using Xunit;

public class StartupTests {
 [Fact]
 public void InstallWritesAndRemovesTheUsersRunEntry(){
  var root=FakeCloud.TempRoot(); var exe=Path.Combine(root,"Dramelix Node.exe");
  IdentityStore.Save(root,Wire.Obj("node_id","ffd9db19-b318-4254-95d5-b894a1db9c11","tenant_id","4fa4e9c4-eace-4cc4-84fb-459d93b2aaea","control_url","https://localhost:9100","credential","credential-of-at-least-20"));
  Assert.Equal("startup entry for this Windows user",Startup.Install(exe,root,true));
  Assert.True(Startup.IsEnabled());
  // The path is quoted because it contains a space.
  using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))Assert.Equal("\""+exe+"\" --startup",key.GetValue("Dramelix Node"));
  Assert.Equal("startup entry removed",Startup.Install(exe,root,false));
  Assert.False(Startup.IsEnabled());
  // A root with no saved identity refuses to enable startup and writes no entry.
  Assert.Equal("startup not enabled: no saved node identity",Startup.Install(exe,FakeCloud.TempRoot(),true));
  Assert.False(Startup.IsEnabled());
 }
}
