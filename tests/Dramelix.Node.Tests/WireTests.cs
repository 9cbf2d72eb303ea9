using Dramelix.LegacyNode;
using Xunit;

public class WireTests {
 [Fact]
 public void OriginAllowsHttpsAndTailscaleHttpOnly(){
  // A trailing slash is dropped.
  Assert.Equal("https://localhost:9100",Wire.Origin("https://localhost:9100/"));
  Assert.Equal("http://100.100.1.2:9100",Wire.Origin("http://100.100.1.2:9100"));
  foreach(var bad in new[]{"http://localhost:9100","http://100.128.0.1","https://u:p@localhost","https://localhost/api","https://localhost?x=1","ftp://localhost"})
   Assert.Equal("CLOUD_ORIGIN_INVALID",Assert.Throws<NodeError>(()=>Wire.Origin(bad)).Code);
 }
}
