/*
 * The signed channel to the control plane, over an HttpClient whose handler records the request.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlleRo.Agent;
using Xunit;
namespace AlleRo.Tests;

/// <summary>
/// Drives DeviceApi.Send through a fake handler and checks the signed exchange, then the faults it
/// names. Recorder stands in for the network. It answers with a fixed status and text and keeps the
/// last request and its body bytes. That lets the test rebuild the canonical string and verify the
/// signature with the same P-256 key DeviceApi signed with.
/// </summary>
public class DeviceApiTests
{
    sealed class Recorder(HttpStatusCode status, string reply) : HttpMessageHandler
    {
        public HttpRequestMessage? Request; public byte[] Body = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read here, during the send, so the hash rebuilt later covers exactly the
            // bytes that went out; a request with no content records an empty array.
            Request = request; Body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct);
            return new(status) { Content = new StringContent(reply) };
        }
    }

    [Fact]
    public async Task SignedRequestsVerifyAndFaultsAreNamed()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var recorder = new Recorder(HttpStatusCode.OK, "{\"accepted\":true}");
        var api = new DeviceApi(new HttpClient(recorder), new Uri("https://cloud.example/"), key, "device-1");
        var reply = await api.Send<JsonElement>("/api/agent/v1/report", new { assignmentId = "a" });
        Assert.True(reply.GetProperty("accepted").GetBoolean());

        var request = recorder.Request!;
        Assert.Equal((HttpMethod.Post, "https://cloud.example/api/agent/v1/report"), (request.Method, request.RequestUri!.ToString()));
        string Header(string name) => request.Headers.GetValues(name).Single();
        Assert.Equal("device-1", Header("X-QS-Device"));
        // Rebuilt as the server does: method, path, timestamp, nonce and the body's SHA-256.
        var canonical = "POST\n/api/agent/v1/report\n" + Header("X-QS-Timestamp") + "\n" + Header("X-QS-Nonce") + "\n" + Convert.ToHexStringLower(SHA256.HashData(recorder.Body));
        // IEEE P1363 is the fixed 64-byte r-then-s pair for P-256 rather than DER, so verification
        // only succeeds if DeviceApi encodes its signature the same way.
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(Header("X-QS-Signature")), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

        var refused = new DeviceApi(new HttpClient(new Recorder(HttpStatusCode.Unauthorized, "")), new Uri("https://cloud.example/"), key);
        Assert.Equal("DEVICE_UNAUTHORIZED", (await Assert.ThrowsAsync<AgentFault>(() => refused.Send<JsonElement>("/api/agent/v1/policy"))).Code);
        var large = new DeviceApi(new HttpClient(new Recorder(HttpStatusCode.OK, "[" + new string('1', 2048) + "]")), new Uri("https://cloud.example/"), key);
        // The reply is 2050 bytes (2048 ones plus two brackets), over the 1024-byte cap, and the
        // refusal surfaces as POLICY_INVALID.
        Assert.Equal("POLICY_INVALID", (await Assert.ThrowsAsync<AgentFault>(() => large.Send<JsonElement>("/api/agent/v1/policy", maxResponseBytes: 1024))).Code);
    }
}
