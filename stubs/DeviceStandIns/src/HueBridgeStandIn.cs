/*
 * Stands in for a lighting bridge's local CLIP v2 API on loopback HTTPS (self-signed certificate):
 *   GET  /clip/v2/resource/{type}[/{id}]  resources from memory ({"errors":[], "data":[...]})
 *   PUT  /clip/v2/resource/{type}/{id}    recorded in Puts, merged into the resource, and sent as an
 *                                         update on the event stream
 *   GET  /eventstream/clip/v2             server-sent events, "data: [ {type, data:[...]} ]"
 *   POST /api                             registration; answers with the application key only
 *                                         while LinkButtonPressed is set, else error 101
 * Resource requests without the right hue-application-key header get 403.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Calvavio.DeviceStandIns;

public sealed record HuePutRecord(string Type, Guid Id, JsonObject Body);

public sealed class HueBridgeStandIn : IAsyncDisposable
{
  private readonly object _lock = new();
  private readonly Dictionary<string, List<JsonObject>> _resources = new();
  private readonly ConcurrentDictionary<Channel<string>, byte> _streams = new();
  private WebApplication? _app;

  public string ApplicationKey { get; set; } = "stand-in-application-key";
  public string ClientKey { get; set; } = "00112233445566778899AABBCCDDEEFF";
  public bool LinkButtonPressed { get; set; }
  public ConcurrentQueue<HuePutRecord> Puts { get; } = new();

  /// <summary>"127.0.0.1:port", as the client takes it.</summary>
  public string Address { get; private set; } = string.Empty;

  /// <summary>Adds a resource of the given CLIP type ("light", "room", ...); it needs an "id".</summary>
  public void Add(string type, object resource)
  {
    var node = JsonSerializer.SerializeToNode(resource)!.AsObject();
    node["type"] ??= type;
    lock (_lock)
    {
      if (!_resources.TryGetValue(type, out var list))
      {
        _resources[type] = list = new List<JsonObject>();
      }
      list.Add(node);
    }
  }

  /// <summary>Sends one update event for a resource to every open event stream.</summary>
  public void PublishUpdate(string type, Guid id, JsonObject changes)
  {
    var data = (JsonObject)changes.DeepClone();
    data["id"] = id.ToString();
    data["type"] = type;
    var message = new JsonArray(new JsonObject
    {
      ["creationtime"] = DateTime.UtcNow.ToString("O"),
      ["id"] = Guid.NewGuid().ToString(),
      ["type"] = "update",
      ["data"] = new JsonArray(data),
    });
    var line = message.ToJsonString();
    foreach (var stream in _streams.Keys)
    {
      stream.Writer.TryWrite(line);
    }
  }

  public async Task StartAsync()
  {
    var builder = WebApplication.CreateSlimBuilder();
    builder.Logging.ClearProviders();
    var certificate = CreateCertificate();
    builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(certificate)));
    var app = builder.Build();

    // The request body is ignored, so the success answer always carries a clientkey, whereas a
    // real bridge includes a clientkey only when the registration body asks for one with
    // generateclientkey set to true.
    app.MapPost("/api", () => LinkButtonPressed
      ? Results.Json(new JsonArray(new JsonObject { ["success"] = new JsonObject { ["username"] = ApplicationKey, ["clientkey"] = ClientKey } }))
      : Results.Json(new JsonArray(new JsonObject { ["error"] = new JsonObject { ["type"] = 101, ["address"] = "", ["description"] = "link button not pressed" } })));

    app.MapGet("/clip/v2/resource/{type}", (HttpContext context, string type) =>
      Authorized(context) ? Envelope(Find(type, null)) : Forbidden());

    app.MapGet("/clip/v2/resource/{type}/{id:guid}", (HttpContext context, string type, Guid id) =>
    {
      if (!Authorized(context)) return Forbidden();
      var found = Find(type, id);
      return found.Count > 0 ? Envelope(found) : NotFound();
    });

    app.MapPut("/clip/v2/resource/{type}/{id:guid}", async (HttpContext context, string type, Guid id) =>
    {
      if (!Authorized(context)) return Forbidden();
      var body = (await JsonNode.ParseAsync(context.Request.Body))?.AsObject() ?? new JsonObject();
      var target = Find(type, id).FirstOrDefault();
      if (target == null) return NotFound();
      Puts.Enqueue(new HuePutRecord(type, id, body));
      lock (_lock)
      {
        Merge(target, body);
      }
      var changes = (JsonObject)body.DeepClone();
      changes.Remove("dynamics");
      PublishUpdate(type, id, changes);
      return Results.Json(new JsonObject
      {
        ["errors"] = new JsonArray(),
        ["data"] = new JsonArray(new JsonObject { ["rid"] = id.ToString(), ["rtype"] = type }),
      });
    });

    app.MapGet("/eventstream/clip/v2", async (HttpContext context) =>
    {
      if (!Authorized(context))
      {
        context.Response.StatusCode = 403;
        return;
      }
      var channel = Channel.CreateUnbounded<string>();
      _streams[channel] = 0;
      try
      {
        context.Response.ContentType = "text/event-stream";
        await context.Response.WriteAsync(": hi\n\n", context.RequestAborted);
        await context.Response.Body.FlushAsync(context.RequestAborted);
        await foreach (var line in channel.Reader.ReadAllAsync(context.RequestAborted))
        {
          await context.Response.WriteAsync($"id: {DateTimeOffset.UtcNow.ToUnixTimeSeconds()}:0\ndata: {line}\n\n", context.RequestAborted);
          await context.Response.Body.FlushAsync(context.RequestAborted);
        }
      }
      catch (OperationCanceledException)
      {
      }
      finally
      {
        _streams.TryRemove(channel, out _);
      }
    });

    await app.StartAsync();
    _app = app;
    Address = new Uri(app.Urls.First()).Authority;
  }

  public async ValueTask DisposeAsync()
  {
    foreach (var stream in _streams.Keys)
    {
      stream.Writer.TryComplete();
    }
    if (_app != null)
    {
      await _app.StopAsync();
      await _app.DisposeAsync();
    }
  }

  private bool Authorized(HttpContext context) =>
    context.Request.Headers["hue-application-key"] == ApplicationKey;

  private List<JsonObject> Find(string type, Guid? id)
  {
    lock (_lock)
    {
      var list = _resources.GetValueOrDefault(type) ?? new List<JsonObject>();
      return list
        .Where(r => id == null || r["id"]?.GetValue<string>() == id.ToString())
        .Select(r => (JsonObject)r.DeepClone())
        .ToList();
    }
  }

  private static IResult Envelope(List<JsonObject> data) =>
    Results.Json(new JsonObject { ["errors"] = new JsonArray(), ["data"] = new JsonArray(data.ToArray<JsonNode>()) });

  private static IResult Forbidden() =>
    Results.Json(ErrorBody("unauthorized user"), statusCode: 403);

  private static IResult NotFound() =>
    Results.Json(ErrorBody("Not Found"), statusCode: 404);

  private static JsonObject ErrorBody(string description) => new()
  {
    ["errors"] = new JsonArray(new JsonObject { ["description"] = description }),
    ["data"] = new JsonArray(),
  };

  /// <summary>Finds the stored resource by reference (Find returns copies).</summary>
  private void Merge(JsonObject copy, JsonObject body)
  {
    var type = copy["type"]?.GetValue<string>();
    var id = copy["id"]?.GetValue<string>();
    var stored = _resources.GetValueOrDefault(type ?? string.Empty)?.FirstOrDefault(r => r["id"]?.GetValue<string>() == id);
    if (stored == null)
    {
      return;
    }
    foreach (var (key, value) in body)
    {
      if (key is "dynamics" or "recall")
      {
        continue;
      }
      if (value is JsonObject fields && stored[key] is JsonObject existing)
      {
        foreach (var (field, fieldValue) in fields)
        {
          existing[field] = fieldValue?.DeepClone();
        }
      }
      else
      {
        stored[key] = value?.DeepClone();
      }
    }
  }

  private static X509Certificate2 CreateCertificate()
  {
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
  }
}
