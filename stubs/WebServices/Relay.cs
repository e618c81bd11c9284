// Stand-in for the remote-GPU relay between the designer and the agent (RemoteGpuApi is its client):
// an in-memory job queue per owner. Pairing makes agent keys, an agent key makes user keys of its
// owner; a designer submits a zipped model, an agent of the same owner polls for it, fetches it,
// reports progress (and hears the stop), uploads the results and ends it; the designer follows the
// job and downloads the results. A job assigned but not fetched for a minute goes back to the queue;
// a running job with no progress for a minute fails.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WebServices;

public static class Relay
{
    public sealed record PairRequest(string Machine, string? Licence, string Name);
    public sealed record PollRequest(string Info);
    public sealed record ProgressRequest(JsonNode? Progress, string? Log);
    public sealed record EndRequest(string Status, string Detail, string? Log);

    private sealed record Key(string Role, string Owner);

    private sealed class Job
    {
        public required string Token, Owner, Name;
        public required byte[] Model;
        public required JsonNode? Spec;
        public string Status = "queued", Detail = "", Agent = "";
        public JsonNode? Progress;
        public readonly List<string> Log = [];
        public bool Stop;
        public byte[]? Results;
        public DateTime Seen = DateTime.UtcNow;
        public bool Ended => Status is "done" or "failed" or "cancelled" or "stopped";
    }

    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(1);

    public static void Map(WebApplication app)
    {
        var gate = new object();
        var keys = new Dictionary<string, Key>();
        var jobs = new List<Job>();

        IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);
        string NewKey(string prefix, string role, string owner)
        {
            string key = prefix + RandomNumberGenerator.GetHexString(40, lowercase: true);
            keys[key] = new Key(role, owner);
            return key;
        }
        // The caller's key, or the refusal to answer with.
        Key? Caller(HttpRequest q, out IResult? refusal)
        {
            string auth = q.Headers.Authorization.ToString();
            var key = auth.StartsWith("Bearer ") && keys.TryGetValue(auth[7..].Trim(), out var k) ? k : null;
            refusal = key is null ? Error(401, "This key is not known to the server: check the key in the settings.") : null;
            return key;
        }
        // The caller's job: agent routes want an agent key, and each key sees only its owner's jobs.
        Job? Find(HttpRequest q, string token, bool agent, out IResult? refusal)
        {
            var key = Caller(q, out refusal);
            if (key is null) return null;
            if (agent && key.Role != "agent") { refusal = Error(403, "This is a user key: an agent needs an agent key."); return null; }
            var job = jobs.Find(j => j.Token == token && j.Owner == key.Owner);
            if (job is null) refusal = Error(404, $"There is no simulation {token}.");
            else Expire(job);
            return job;
        }
        void AddLog(Job job, string? log) => job.Log.AddRange((log ?? "").Split('\n').Where(l => l != ""));

        app.MapPost("/api/agent/pair", (PairRequest r) =>
        {
            string owner = r.Licence is { Length: > 0 } licence
                ? "licence:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(licence.Trim())))[..16]
                : "trial:" + r.Machine;
            lock (gate) return Results.Json(new { key = NewKey("lwg_", "agent", owner), owner });
        });
        app.MapPost("/api/agent/userkey", (HttpRequest q) =>
        {
            lock (gate)
            {
                var key = Caller(q, out var refusal);
                if (key is null) return refusal!;
                return key.Role != "agent" ? Error(403, "Only an agent key makes user keys.") : Results.Json(new { key = NewKey("lwu_", "user", key.Owner) });
            }
        });
        app.MapPost("/api/agent/poll", (HttpRequest q, PollRequest r) =>
        {
            lock (gate)
            {
                var key = Caller(q, out var refusal);
                if (key is null) return refusal!;
                if (key.Role != "agent") return Error(403, "This is a user key: an agent needs an agent key.");
                jobs.ForEach(Expire);
                var job = jobs.Find(j => j.Owner == key.Owner && j.Status == "queued");
                if (job is null) return Results.Json(new { job = (object?)null });
                (job.Status, job.Agent, job.Seen) = ("assigned", r.Info, DateTime.UtcNow);
                return Results.Json(new { job = new { token = job.Token, name = job.Name, size = job.Model.Length, spec = job.Spec?.DeepClone() } });
            }
        });
        app.MapGet("/api/agent/jobs/{token}/model", (HttpRequest q, string token) =>
        {
            lock (gate)
            {
                var job = Find(q, token, true, out var refusal);
                if (job is null) return refusal!;
                if (job.Ended) return Error(410, $"The simulation was {job.Status} before it started.");
                (job.Status, job.Seen) = ("running", DateTime.UtcNow);
                return Results.Bytes(job.Model, "application/zip");
            }
        });
        app.MapPost("/api/agent/jobs/{token}/progress", (HttpRequest q, string token, ProgressRequest r) =>
        {
            lock (gate)
            {
                var job = Find(q, token, true, out var refusal);
                if (job is null) return refusal!;
                job.Seen = DateTime.UtcNow;
                job.Progress = r.Progress ?? job.Progress;
                AddLog(job, r.Log);
                return Results.Json(new { stop = job.Stop || job.Ended });
            }
        });
        app.MapPut("/api/agent/jobs/{token}/results", async (HttpRequest q, string token) =>
        {
            using var body = new MemoryStream();
            await q.Body.CopyToAsync(body);
            lock (gate)
            {
                var job = Find(q, token, true, out var refusal);
                if (job is null) return refusal!;
                job.Results = body.ToArray();
                return Results.NoContent();
            }
        });
        app.MapPost("/api/agent/jobs/{token}/end", (HttpRequest q, string token, EndRequest r) =>
        {
            lock (gate)
            {
                var job = Find(q, token, true, out var refusal);
                if (job is null) return refusal!;
                AddLog(job, r.Log);
                if (!job.Ended) (job.Status, job.Detail) = (r.Status, r.Detail);
                return Results.NoContent();
            }
        });

        app.MapPost("/api/jobs", async (HttpRequest q) =>
        {
            using var body = new MemoryStream();
            await q.Body.CopyToAsync(body);
            JsonNode? spec;
            try
            {
                using var zip = new ZipArchive(new MemoryStream(body.ToArray()));
                using var reader = new StreamReader(zip.GetEntry("spec.json")?.Open() ?? throw new InvalidDataException("it holds no spec.json"));
                spec = JsonNode.Parse(reader.ReadToEnd());
            }
            catch (Exception e) when (e is InvalidDataException or System.Text.Json.JsonException)
            {
                return Error(400, "The model could not be read: " + e.Message);
            }
            lock (gate)
            {
                var key = Caller(q, out var refusal);
                if (key is null) return refusal!;
                var job = new Job
                {
                    Token = Guid.NewGuid().ToString("N"), Owner = key.Owner, Model = body.ToArray(), Spec = spec,
                    Name = spec?["name"]?.GetValue<string>() ?? "",
                };
                jobs.Add(job);
                return Results.Json(new { token = job.Token });
            }
        });
        app.MapGet("/api/jobs/{token}", (HttpRequest q, string token, int? log) =>
        {
            lock (gate)
            {
                var job = Find(q, token, false, out var refusal);
                if (job is null) return refusal!;
                return Results.Json(new
                {
                    status = job.Status, detail = job.Detail, agent = job.Agent, progress = job.Progress?.DeepClone(),
                    log = job.Log.Skip(Math.Max(log ?? 0, 0)).ToArray(), logCount = job.Log.Count,
                });
            }
        });
        app.MapPost("/api/jobs/{token}/cancel", (HttpRequest q, string token) =>
        {
            lock (gate)
            {
                var job = Find(q, token, false, out var refusal);
                if (job is null) return refusal!;
                // A job no agent has fetched ends here; a running one hears the stop with its next progress.
                if (job.Status is "queued" or "assigned") (job.Status, job.Detail) = ("cancelled", "cancelled by the user");
                job.Stop = true;
                return Results.NoContent();
            }
        });
        app.MapGet("/api/jobs/{token}/results", (HttpRequest q, string token) =>
        {
            lock (gate)
            {
                var job = Find(q, token, false, out var refusal);
                if (job is null) return refusal!;
                return job.Results is null ? Error(404, "The remote PC has sent no results for this simulation.") : Results.Bytes(job.Results, "application/zip");
            }
        });
    }

    // The server's own lease: an assigned job nobody fetched returns to the queue, a running job whose
    // agent went quiet fails.
    private static void Expire(Job job)
    {
        if (DateTime.UtcNow - job.Seen < Lease) return;
        if (job.Status == "assigned") (job.Status, job.Agent) = ("queued", "");
        else if (job.Status == "running") (job.Status, job.Detail) = ("failed", "the remote PC stopped answering");
    }
}
