/*
 * Shared fixture for the engine tests: a collection that forbids parallel runs, a temporary
 * project folder that becomes the engine's ProjectPath, and helpers for free ports and a local
 * MQTT broker.
 */
using System.Net;
using System.Net.Sockets;
using MQTTnet.Server;
using Runtime.Modules.ExecutionEngine;
using Xunit;

namespace Runtime.Tests;

[CollectionDefinition("Engine", DisableParallelization = true)]
public sealed class EngineCollection { }

/// <summary>A project folder made by a test; it becomes the engine's ProjectPath.</summary>
public sealed class TestProject : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("rt-test-").FullName;

    public TestProject(string engineTags)
    {
        Write("EngineTags.json", engineTags);
        // The engine is a singleton, so setting its path here affects every test, which is why
        // these tests share the non-parallel Engine collection.
        ExecutionEngine.Instance.ProjectPath = Path;
    }

    public void Write(string file, string text) => File.WriteAllText(System.IO.Path.Combine(Path, file), text);

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port; stopping the listener releases that
    /// port for the caller.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>An MQTT broker on localhost at the given port, for the modules that publish.</summary>
    public static async Task<MqttServer> StartBroker(int port)
    {
        var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointPort(port)
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
            .WithDefaultEndpointBoundIPV6Address(IPAddress.IPv6Loopback).Build());
        await broker.StartAsync();
        return broker;
    }

    public void Dispose()
    {
        // Resets the engine's module manager first; an IOException while deleting, such as from a
        // file still in use, is ignored and leaves the folder behind.
        ExecutionEngine.Instance.ModuleManager.Clear();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
