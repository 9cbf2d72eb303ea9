using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Dramelix.LegacyNode {
/// <summary>
/// HTTPS JSON client for the Cloud API. A user call carries the session bearer; a node call is
/// signed with the node's identity: its credential is the bearer and its node id goes in a header.
/// </summary>
public sealed class CloudTransport : ICloudTransport {
 public object Request(string origin,string method,string path,Dictionary<string,object> body,string bearer,Dictionary<string,object> identity){
  if(path==null||!path.StartsWith("/api/v1/",StringComparison.Ordinal))throw new NodeError("CLOUD_PATH_INVALID");
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  var request=(HttpWebRequest)WebRequest.Create(Wire.Origin(origin)+path);
  // Redirects and proxies are refused so the call reaches exactly the origin that was checked.
  request.Method=method;request.AllowAutoRedirect=false;request.Proxy=null;request.Timeout=30000;request.ReadWriteTimeout=30000;request.Accept="application/json";request.UserAgent="Dramelix-Node/0.4";
  if(identity!=null){bearer=Wire.Text(identity,"credential");request.Headers["X-Dramelix-Node-Id"]=Wire.Uuid(Wire.Text(identity,"node_id"));}
  if(!string.IsNullOrEmpty(bearer))request.Headers[HttpRequestHeader.Authorization]="Bearer "+bearer;
  if(body!=null){
   var bytes=Encoding.UTF8.GetBytes(Wire.Json(body));request.ContentType="application/json";request.ContentLength=bytes.Length;
   using(var stream=request.GetRequestStream())stream.Write(bytes,0,bytes.Length);
  }
  HttpWebResponse response;
  try{response=(HttpWebResponse)request.GetResponse();}
  catch(WebException e){
   response=e.Response as HttpWebResponse; if(response==null)throw;
   // A refusal comes back as its own error code when the Cloud names one.
   using(response){string code="";try{code=Wire.Text(Wire.Map(Wire.Parse(Read(response))),"error");}catch(NodeError){}throw new NodeError(code.Length>0?code:"CLOUD_HTTP_"+(int)response.StatusCode);}
  }
  using(response){
   if((int)response.StatusCode<200||(int)response.StatusCode>299)throw new NodeError("CLOUD_HTTP_"+(int)response.StatusCode);
   var text=Read(response); return text.Trim().Length==0?null:Wire.Parse(text);
  }
 }
 /// <summary>
 /// Answers over 1 MiB are refused, as the JSON reader would refuse them anyway.
 /// </summary>
 static string Read(HttpWebResponse response){
  using(var stream=response.GetResponseStream())using(var memory=new MemoryStream()){
   var buffer=new byte[65536];int read;
   while((read=stream.Read(buffer,0,buffer.Length))>0){memory.Write(buffer,0,read);if(memory.Length>1048576)throw new NodeError("CLOUD_RESPONSE_TOO_LARGE");}
   return Encoding.UTF8.GetString(memory.ToArray());
  }
 }
}
}
