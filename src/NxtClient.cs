/*
 * Talks to two back ends: a remote HTTP API for sign-in, network listing and device enrolment, and
 * a local agent executable that is run once per command and exchanges JSON over its standard
 * streams. LoginAsync stores the bearer token in the shared client's default headers, so
 * NetworksAsync, EnrolAsync and EnrolmentAsync only carry a session after a successful login.
 * EnrolAsync forwards the challenge and keys from an EngineStatus returned by the agent. Every API
 * response passes through ReadAsync, which turns failures into ApiException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TalnoRex {
    /// <summary>
    /// Deserialized with web defaults, which match camelCase names case-insensitively; the
    /// multiword fields need explicit snake_case names because the web defaults would expect
    /// camelCase such as nodeKey.
    /// </summary>
    public sealed record EngineStatus(bool Ok,string State,string? Error,string Message,string? Challenge,
        [property: JsonPropertyName("node_key")] string? NodeKey,
        [property: JsonPropertyName("network_id")] string? NetworkId,
        string[]? Addresses,bool Online,string[]? Health,
        [property: JsonPropertyName("engine_version")] string? EngineVersion,
        [property: JsonPropertyName("network_name")] string? NetworkName=null,
        [property: JsonPropertyName("machine_key")] string? MachineKey=null,
        [property: JsonPropertyName("device_name")] string? DeviceName=null);
    /// <summary>
    /// Keeps the HTTP status so callers can tell an expired session (Unauthorized) from other
    /// failures.
    /// </summary>
    public sealed class ApiException(string message,HttpStatusCode status):Exception(message){public HttpStatusCode Status{get;}=status;}
    public sealed class ClientApi:IDisposable {
        static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
        readonly HttpClient client;
        /// <summary>
        /// Relative request paths such as "sessions" resolve against BaseAddress by standard URI
        /// rules, so a base ending in "/api/" gives "/api/sessions", while one without the trailing
        /// slash replaces its last segment.
        /// </summary>
        public ClientApi(Uri address){client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){BaseAddress=address,Timeout=TimeSpan.FromSeconds(35)};client.DefaultRequestHeaders.UserAgent.ParseAdd("LantaViaPrivateNetwork/0.4.0");}
        public async Task<SessionInfo> LoginAsync(string username,string password,CancellationToken ct) {
            // Dropping any previous token first means a failed login leaves the client signed out
            // rather than holding the old session.
            ClearSession();
            using var request=new HttpRequestMessage(HttpMethod.Post,"sessions"){Content=JsonContent.Create(new{username,password})};
            using var response=await client.SendAsync(request,ct);
            var session=await ReadAsync<SessionInfo>(response,ct);
            // Stored on the default headers, so each later request on this client sends it until
            // ClearSession or LogoutAsync removes it.
            client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",session.AccessToken);
            return session;
        }
        public async Task<NetworkInfo[]> NetworksAsync(CancellationToken ct) {
            using var response=await client.GetAsync("networks",ct);
            return (await ReadAsync<NetworkResponse>(response,ct)).Networks;
        }
        public async Task<EnrolmentInfo> EnrolAsync(NetworkInfo network,string deviceName,EngineStatus pending,string key,CancellationToken ct) {
            using var request=new HttpRequestMessage(HttpMethod.Post,"enrolments");request.Headers.Add("Idempotency-Key",key);
            // public_key falls back to an empty string when the agent reported no node key;
            // challenge and machine_key are sent as they are, including null.
            request.Content=JsonContent.Create(new{network_id=network.Id,device_name=deviceName,challenge=pending.Challenge,public_key=pending.NodeKey??"",machine_key=pending.MachineKey});
            using var response=await client.SendAsync(request,ct);
            return await ReadAsync<EnrolmentInfo>(response,ct);
        }
        /// <summary>
        /// Escaping keeps an id containing "/" or "?" inside a single path segment.
        /// </summary>
        public async Task<EnrolmentInfo> EnrolmentAsync(string id,CancellationToken ct){using var response=await client.GetAsync("enrolments/"+Uri.EscapeDataString(id),ct);return await ReadAsync<EnrolmentInfo>(response,ct);}
        public async Task LogoutAsync(CancellationToken ct) {
            // The server call is capped at five seconds and its network errors and timeouts are
            // ignored; the finally block clears the token in every case, so the local sign-out
            // happens even when the server is unreachable.
            try{using var stop=CancellationTokenSource.CreateLinkedTokenSource(ct);stop.CancelAfter(TimeSpan.FromSeconds(5));using var response=await client.DeleteAsync("sessions/current",stop.Token);}
            catch(HttpRequestException){}catch(OperationCanceledException){}finally{client.DefaultRequestHeaders.Authorization=null;}
        }
        public void ClearSession()=>client.DefaultRequestHeaders.Authorization=null;
        static async Task<T> ReadAsync<T>(HttpResponseMessage response,CancellationToken ct) {
            if(!response.IsSuccessStatusCode) {
                string message=response.StatusCode switch{HttpStatusCode.NotFound=>"The LantaVia client API is not available on this server yet.",HttpStatusCode.Unauthorized=>"Sign-in failed or your session expired. Please sign in again.",HttpStatusCode.Forbidden=>"Your account no longer has access to this network.",HttpStatusCode.TooManyRequests=>"Too many attempts. Wait a minute before trying again.",_=>"The server could not complete the request. Retry shortly."};
                // A server-supplied error.message takes the place of the status-based text. A body
                // that is not JSON, or has no such property or another shape, keeps the status
                // message instead.
                try{var body=await response.Content.ReadAsStreamAsync(ct);using var doc=await JsonDocument.ParseAsync(body,cancellationToken:ct);message=doc.RootElement.GetProperty("error").GetProperty("message").GetString()??message;}catch(JsonException){}catch(KeyNotFoundException){}catch(InvalidOperationException){}
                // For example, a 429 response with the body {"error":{"message":"Slow down"}}
                // throws ApiException("Slow down", TooManyRequests).
                throw new ApiException(message,response.StatusCode);
            }
            // A body that is the JSON literal null becomes InvalidDataException; malformed JSON
            // surfaces as a JsonException from the read.
            return await response.Content.ReadFromJsonAsync<T>(Json,ct)??throw new InvalidDataException("The server returned an empty response.");
        }
        public void Dispose()=>client.Dispose();
    }
    public static class EngineClient {
        static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
        /// <summary>
        /// Passes the command as the agent's only argument and returns its JSON reply; the
        /// 55-second limit covers the write, the exit and both reads.
        /// </summary>
        public static async Task<EngineStatus> RunAsync(string command,object? input,CancellationToken ct) {
            string path=Path.Combine(AppContext.BaseDirectory,"TalnoRex.Agent.exe");
            if(!File.Exists(path))return Missing();
            using var process=new System.Diagnostics.Process {StartInfo=new(path){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true}};
            process.StartInfo.ArgumentList.Add(command);
            process.Start();
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(55));
            // Both reads start before input is written, so the agent cannot stall on a full output
            // or error pipe while this side waits.
            var outputTask=process.StandardOutput.ReadToEndAsync(deadline.Token);
            var errorTask=process.StandardError.ReadToEndAsync(deadline.Token);
            try{
                // Serialized with default options, not Json, so property names go out exactly as
                // declared on the input type.
                if(input!=null)await process.StandardInput.WriteAsync(JsonSerializer.Serialize(input).AsMemory(),deadline.Token);
                // Closing standard input, even when there was no input, gives the agent
                // end-of-file.
                process.StandardInput.Close();
                await process.WaitForExitAsync(deadline.Token);
                var output=await outputTask;await errorTask;
                // Size is checked only after the whole output has been read into memory.
                if(output.Length>65536)throw new InvalidDataException("Engine response too large");
                return JsonSerializer.Deserialize<EngineStatus>(output,Json)??Missing();
            }catch{
                // On any failure, including the deadline, the agent and its child processes are
                // killed before the exception is rethrown.
                if(!process.HasExited)process.Kill(true);
                throw;
            }
        }
        static EngineStatus Missing()=>new(false,"NoService","service_missing","Install the LantaVia Private Network (NXX) service before connecting this computer.",null,null,null,null,false,null,null,null,null,null);
    }
}
