/*
 * Holds the shared wire rules for the agent: one JSON option set, the string a request is signed
 * over, and checks that turn a server address or an assignment plan into a vetted URI. A printer
 * URI is checked as text by Printer and then by its DNS answers in ResolvePrinter.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace AlleRo.Agent;
public static class Wire
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names, and Disallow makes reading throw on any
    /// property the target type lacks.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// The body's lowercase hex SHA-256 is the last field, so an empty body still gives a
    /// fixed-length value.
    /// </summary>
    public static string Canonical(string method,string path,string timestamp,string nonce,byte[] body)=>string.Join('\n',method.ToUpperInvariant(),path,timestamp,nonce,Convert.ToHexStringLower(SHA256.HashData(body)));
    public static Uri Server(string value){Uri u=new(value,UriKind.Absolute);if(u.Scheme!="https"||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||u.AbsolutePath!="/")throw new AgentFault("POLICY_INVALID");return u;}
    public static Uri Printer(Assignment plan){
        if(plan.Driver!=null||plan.DriverSourceId!=null)throw new AgentFault("POLICY_INVALID");
        if(!Guid.TryParse(plan.Id,out Guid assignmentId)||!Guid.TryParse(plan.PrinterId,out Guid printerId)||plan.Revision<1||!plan.PreserveDefault||plan.OutputMode!="direct"||!QueueNames.Valid(plan.QueueName)||!QueueNames.ValidRename(plan))throw new AgentFault("POLICY_INVALID");
        if(!Uri.TryCreate(plan.IppUri,UriKind.Absolute,out Uri? uri))throw new AgentFault("POLICY_INVALID");
        bool localIpp=uri.Scheme is "http" or "https" or "ipp" or "ipps";
        if(!localIpp||uri.Host!=plan.PrinterAddress.ToLowerInvariant()||uri.UserInfo!=""||uri.Query!=""||uri.Fragment!=""||uri.Port is not (-1 or 80 or 443 or 631)||uri.AbsolutePath.Length>180)throw new AgentFault("POLICY_INVALID");
        return uri;
    }
    public static bool PrivateAddress(IPAddress address){byte[]b=address.GetAddressBytes();return b.Length==4&&(b[0]==10||b[0]==172&&b[1]>=16&&b[1]<=31||b[0]==192&&b[1]==168);}
    /// <summary>
    /// One public answer among several rejects the whole host.
    /// </summary>
    public static async Task<IPAddress[]> ResolvePrinter(Uri uri,CancellationToken ct){IPAddress[]a=await Dns.GetHostAddressesAsync(uri.Host,ct);if(a.Length==0||a.Any(x=>!PrivateAddress(x)))throw new AgentFault("POLICY_INVALID");return a;}
}
public sealed class AgentFault(string code,uint? windowsCode=null):Exception(code){public string Code{get;}=code;public uint? WindowsCode{get;}=windowsCode;}
