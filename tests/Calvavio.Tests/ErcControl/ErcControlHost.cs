using System.Diagnostics;
using System.Reflection;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Calvavio.Tests.ErcControl;

/// <summary>The 014 singletons (DataPointManager, CommandDispatcher) are process-wide, so these tests run one at a time.</summary>
[CollectionDefinition("ErcControl", DisableParallelization = true)]
public class ErcControlCollection;

/// <summary>
/// Builds the container as a host does (AddErcControlServices plus the host's services, with
/// do-nothing stand-ins for the notifier, server addresses and web hub) and loads a project.
/// </summary>
internal sealed class ErcControlHost : IDisposable
{
    private readonly List<ControlModule> _modules = [];

    public ErcControlHost(Dictionary<string, string?>? settings = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? []).Build();
        Services = new ServiceCollection()
            .AddErcControlServices()
            .AddSingleton<IConfiguration>(configuration)
            .AddSingleton(NullService<IEventNotifier>.Create())
            .AddSingleton(NullService<IServerAddressesService>.Create())
            .AddSingleton(NullService<IExternalServiceWebHub>.Create())
            .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        DataPointManager.Instance.Init(Services.GetRequiredService<IEventNotifier>());
    }

    /// <summary>The channels of the last whole Enttec packet: 7E 06 lenLo lenHi, start code 0, 512 channels, E7.</summary>
    internal static byte[]? LastEnttecFrame(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        const int packet = 4 + 513 + 1;
        var start = (bytes.Length / packet - 1) * packet;
        if (start < 0)
            return null;
        Assert.Equal(new byte[] { 0x7E, 6, 0x01, 0x02, 0 }, bytes[start..(start + 5)]);
        Assert.Equal(0xE7, bytes[start + packet - 1]);
        return bytes[(start + 5)..(start + 517)];
    }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Load(ResourceConfiguration configuration)
    {
        DataPointManager.Instance.Start(configuration);
        foreach (var device in configuration.Devices)
        {
            var module = Get<Calvavio.ErcControl.Services.ControlModuleFactory>().Create(device);
            module.Start(configuration);
            _modules.Add(module);
        }
    }

    public ControlModule Module(int index = 0) => _modules[index];

    public static object? Value(string objectId) => DataPointManager.Instance.GetDataPoint(objectId)?.Value;

    public static void Command(string objectId, Calvavio.ErcBasics.Types.CommandType type, Dictionary<string, object>? attributes = null)
        => CommandDispatcher.Instance.DispatchCommand(new DispatchableCommand(objectId, type, attributes ?? []));

    public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 5000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, $"Timed out waiting for {what}");
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        foreach (var module in _modules)
            module.Stop();
        DataPointManager.Instance.Stop();
        Services.Dispose();
    }
}

/// <summary>An interface implementation whose members do nothing and return defaults.</summary>
public class NullService<T> : DispatchProxy where T : class
{
    public static T Create() => DispatchProxy.Create<T, NullService<T>>();

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var type = targetMethod!.ReturnType;
        if (type == typeof(Task))
            return Task.CompletedTask;
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
