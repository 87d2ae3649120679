/*
 * Stand-in for the Hue CLIP v2 client library's LocalHueApi: an HTTPS client for one bridge with
 * the resource endpoints (GET all, GET by id, PUT), the event stream (server-sent events) and the
 * link-button registration. The bridge address is "host" or "host:port"; the bridge's self-signed
 * certificate is accepted.
 */
using System.Net.Http.Json;
using System.Text.Json;
using HueApi.Models;
using HueApi.Models.Requests;
using HueApi.Models.Responses;

namespace HueApi;

public delegate void EventStreamMessage(string bridgeIp, List<EventStreamResponse> events);

public class LocalHueApi
{
  private readonly string _ip;
  private readonly string _key;
  private readonly HttpClient _client;
  private CancellationTokenSource? _eventStreamCts;

  public LocalHueApi(string ip, string key)
  {
    _ip = ip;
    _key = key;
    _client = CreateClient(ip);
    _client.DefaultRequestHeaders.Add("hue-application-key", key ?? string.Empty);
    Bridge = new(_client, "bridge");
    Light = new(_client, "light");
    GroupedLight = new(_client, "grouped_light");
    Room = new(_client, "room");
    Zone = new(_client, "zone");
    Scene = new(_client, "scene");
    BridgeHome = new(_client, "bridge_home");
  }

  public HueEndpoint<Bridge, object> Bridge { get; }
  public HueEndpoint<Light, UpdateLight> Light { get; }
  public HueEndpoint<GroupedLight, UpdateGroupedLight> GroupedLight { get; }
  public HueEndpoint<Room, object> Room { get; }
  public HueEndpoint<Zone, object> Zone { get; }
  public HueEndpoint<Scene, UpdateScene> Scene { get; }
  public HueEndpoint<BridgeHome, object> BridgeHome { get; }

  public event EventStreamMessage? OnEventStreamMessage;

  /// <summary>
  /// Reads the bridge's event stream until it ends or StopEventStream is called (both return), or
  /// the token is cancelled (throws). Each "data:" line is one JSON array of messages and is raised as one event.
  /// </summary>
  public async Task StartEventStream(HttpClient? client = null, CancellationToken? cancellationToken = null)
  {
    _eventStreamCts?.Cancel();
    var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken ?? CancellationToken.None);
    _eventStreamCts = cts;
    var http = client ?? _client;
    using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_client.BaseAddress!, "eventstream/clip/v2"));
    request.Headers.Accept.ParseAdd("text/event-stream");
    request.Headers.Add("hue-application-key", _key ?? string.Empty);
    try
    {
      using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
      response.EnsureSuccessStatusCode();
      using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cts.Token));
      while (await reader.ReadLineAsync(cts.Token) is { } line)
      {
        if (!line.StartsWith("data:", StringComparison.Ordinal))
        {
          continue;
        }
        var events = JsonSerializer.Deserialize<List<EventStreamResponse>>(line.AsSpan(5).Trim());
        if (events != null)
        {
          OnEventStreamMessage?.Invoke(_ip, events);
        }
      }
    }
    catch (OperationCanceledException) when (cts.IsCancellationRequested && cancellationToken?.IsCancellationRequested != true)
    {
      // StopEventStream ends the stream like the bridge closing it.
    }
  }

  public void StopEventStream()
  {
    _eventStreamCts?.Cancel();
  }

  /// <summary>
  /// Asks the bridge for an application key. The bridge answers with an error until its link
  /// button has been pressed; that error is thrown.
  /// </summary>
  public static async Task<RegisterEntertainmentResult> RegisterAsync(string ipAddress, string appName, string deviceName, bool generateClientKey)
  {
    using var client = CreateClient(ipAddress);
    using var response = await client.PostAsJsonAsync("api", new Dictionary<string, object>
    {
      ["devicetype"] = $"{appName}#{deviceName}",
      ["generateclientkey"] = generateClientKey,
    });
    response.EnsureSuccessStatusCode();
    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    foreach (var item in doc.RootElement.EnumerateArray())
    {
      if (item.TryGetProperty("success", out var success))
      {
        return new RegisterEntertainmentResult
        {
          Username = success.GetProperty("username").GetString(),
          StreamingClientKey = success.TryGetProperty("clientkey", out var clientKey) ? clientKey.GetString() : null,
        };
      }
      if (item.TryGetProperty("error", out var error))
      {
        throw new InvalidOperationException(error.TryGetProperty("description", out var text) ? text.GetString() : "Registration refused");
      }
    }
    throw new InvalidOperationException("Empty registration answer");
  }

  private static HttpClient CreateClient(string ip)
  {
    var handler = new HttpClientHandler
    {
      // The bridge presents a self-signed certificate.
      ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    };
    return new HttpClient(handler) { BaseAddress = new Uri($"https://{ip}/") };
  }
}

/// <summary>One resource type under /clip/v2/resource/{type}.</summary>
public class HueEndpoint<TResource, TUpdate>
{
  private readonly HttpClient _client;
  private readonly string _path;

  internal HueEndpoint(HttpClient client, string resourceType)
  {
    _client = client;
    _path = "clip/v2/resource/" + resourceType;
  }

  public Task<HueResponse<TResource>> GetAllAsync() => GetAsync(_path);

  public Task<HueResponse<TResource>> GetByIdAsync(Guid id) => GetAsync($"{_path}/{id}");

  public async Task<HuePutResponse> UpdateAsync(Guid id, TUpdate data)
  {
    using var response = await _client.PutAsJsonAsync($"{_path}/{id}", data);
    return await ReadAsync<HuePutResponse>(response);
  }

  private async Task<HueResponse<TResource>> GetAsync(string path)
  {
    using var response = await _client.GetAsync(path);
    return await ReadAsync<HueResponse<TResource>>(response);
  }

  /// <summary>Error answers carry the same envelope, so they are read too.</summary>
  private static async Task<T> ReadAsync<T>(HttpResponseMessage response) where T : new()
  {
    var text = await response.Content.ReadAsStringAsync();
    if (string.IsNullOrWhiteSpace(text))
    {
      response.EnsureSuccessStatusCode();
      return new T();
    }
    return JsonSerializer.Deserialize<T>(text) ?? new T();
  }
}
