/*
 * Sends JSON requests to the cloud service and optionally signs each one with an ECDSA key. It
 * reads back a size-capped response body and deserializes it into the requested type. Client
 * builds an HttpClient that does not follow redirects and has fixed timeouts.
 */
using System.Globalization; using System.Net; using System.Net.Http.Headers; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace AlleRo.Agent;
public sealed class DeviceApi(HttpClient http,Uri server,ECDsa key,string? deviceId=null)
{ public async Task<T> Send<T>(string path,object? input=null,bool signed=true,CancellationToken ct=default,int maxResponseBytes=256*1024)
{ if(maxResponseBytes<1||maxResponseBytes>2*1024*1024)throw new AgentFault("POLICY_INVALID");
 var bytes=input is null?[]:JsonSerializer.SerializeToUtf8Bytes(input,Wire.Json);
 // A request with no input is a GET with an empty body, and any other request is a POST.
 using var m=new HttpRequestMessage(input is null?HttpMethod.Get:HttpMethod.Post,new Uri(server,path));
 if(input is not null){m.Content=new ByteArrayContent(bytes);m.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");}
 if(signed){var ts=DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
 // 24 random bytes give a 32-character base64url nonce.
 var nonce=Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+','-').Replace('/','_');
 // The signature covers the method, path, timestamp, nonce and body bytes, in fixed-width r||s
 // form.
 var sig=key.SignData(Encoding.UTF8.GetBytes(Wire.Canonical(m.Method.Method,path,ts,nonce,bytes)),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
 m.Headers.Add("X-QS-Device",deviceId);m.Headers.Add("X-QS-Timestamp",ts);m.Headers.Add("X-QS-Nonce",nonce);m.Headers.Add("X-QS-Signature",Convert.ToBase64String(sig));}
 using var response=await http.SendAsync(m,HttpCompletionOption.ResponseHeadersRead,ct);
 if(response.StatusCode==HttpStatusCode.Unauthorized)throw new AgentFault("DEVICE_UNAUTHORIZED");
 if(!response.IsSuccessStatusCode)throw new AgentFault("CLOUD_REQUEST_REJECTED_"+(int)response.StatusCode);
 await using var stream=await response.Content.ReadAsStreamAsync(ct);
 using var buffer=new MemoryStream();var chunk=new byte[4096];int n;
 // The cap is checked before each write: with a 262144-byte limit and 260000 bytes buffered, a
 // 4096-byte chunk throws.
 while((n=await stream.ReadAsync(chunk,ct))>0){if(buffer.Length+n>maxResponseBytes)throw new AgentFault("POLICY_INVALID");buffer.Write(chunk,0,n);}
 return JsonSerializer.Deserialize<T>(buffer.ToArray(),Wire.Json)??throw new AgentFault("POLICY_INVALID");
}
public static HttpClient Client()=>new(new SocketsHttpHandler{AllowAutoRedirect=false,ConnectTimeout=TimeSpan.FromSeconds(10)}){Timeout=TimeSpan.FromSeconds(30)};
}
