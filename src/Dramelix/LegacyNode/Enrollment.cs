using System;
using System.Collections.Generic;

namespace Dramelix.LegacyNode {
/// <summary>
/// Signs a Cloud owner or operator in, and enrolls this PC as a node of that account's tenant. The
/// session (bearer, origin, tenant) is held only in memory.
/// </summary>
public sealed class Enrollment {
 readonly ICloudTransport cloud;
 readonly object gate = new object();
 volatile string bearer, origin, tenant;
 public Enrollment(ICloudTransport transport){ cloud=transport; }
 public string SessionBearer { get { return bearer; } }
 public string SessionOrigin { get { return origin; } }
 public string SessionTenant { get { return tenant; } }
 public void ClearSession(){ lock(gate){ bearer=null; origin=null; tenant=null; } }
 /// <summary>
 /// Login, then auth/me. Only an owner or operator gets a session; a failed sign-in leaves none.
 /// </summary>
 public void SignIn(string endpoint,string email,string password){
  ClearSession();
  var cloudOrigin=Wire.Origin(endpoint);
  if(string.IsNullOrWhiteSpace(email)||string.IsNullOrEmpty(password))throw new NodeError("EMAIL_AND_PASSWORD_REQUIRED");
  var login=Wire.Map(cloud.Request(cloudOrigin,"POST","/api/v1/auth/login",Wire.Obj("email",email.Trim(),"password",password),null,null));
  var token=Wire.Text(login,"access_token"); if(token.Length==0)throw new NodeError("SIGN_IN_FAILED");
  var me=Wire.Map(cloud.Request(cloudOrigin,"GET","/api/v1/auth/me",null,token,null));
  var role=Wire.Text(me,"role"); if(role!="owner"&&role!="operator")throw new NodeError("OWNER_OR_OPERATOR_REQUIRED");
  var tenantId=Wire.Uuid(Wire.Text(me,"tenant_id"));
  lock(gate){ bearer=token; origin=cloudOrigin; tenant=tenantId; }
 }
 /// <summary>
 /// Signs in, then reuses the saved identity when it belongs to the same origin and tenant and the
 /// Cloud still lists it as a node; otherwise enrolls this PC and saves its new identity.
 /// </summary>
 public Dictionary<string,object> Connect(string endpoint,string email,string password,string dataRoot){
  SignIn(endpoint,email,password);
  string token=bearer, cloudOrigin=origin, tenantId=tenant;
  try{
   var saved=IdentityStore.Load(dataRoot);
   if(saved!=null&&Wire.Text(saved,"control_url")==cloudOrigin&&Wire.Text(saved,"tenant_id")==tenantId){
    var node=Wire.Text(saved,"node_id");
    try{ if(Wire.Text(Wire.Map(cloud.Request(cloudOrigin,"GET","/api/v1/nodes/"+node,null,token,null)),"id")==node)return saved; }
    catch(NodeError e){ if(e.Code!="NODE_NOT_FOUND")throw; }
   }
   var enrolled=Wire.Map(cloud.Request(cloudOrigin,"POST","/api/v1/nodes/enroll",Wire.Obj("hostname",Environment.MachineName),token,null));
   if(Wire.Text(enrolled,"tenant_id")!=tenantId)throw new NodeError("ENROLLMENT_TENANT_MISMATCH");
   var identity=Wire.Obj("node_id",Wire.Uuid(Wire.Text(enrolled,"node_id")),"tenant_id",tenantId,"control_url",cloudOrigin,"credential",Wire.Text(enrolled,"credential"));
   IdentityStore.Save(dataRoot,identity);
   return identity;
  }catch{ ClearSession(); throw; }
 }
}
}
