using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

// Documents share static state (creators, the signing event), so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldaTra.Tests;

/// <summary>
/// Starts the service once, through its own entry point, on a free port of 127.0.0.1.
/// </summary>
public class Service
{
    public string Url { get; }

    public Service()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var entryPoint = typeof(XfaHub).Assembly.EntryPoint;
        new Thread(() => entryPoint.Invoke(null, new object[] { new[] { "--urls", Url } })) { IsBackground = true }.Start();
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<Service> { }

/// <summary>
/// A SignalR client as the viewer uses it: it records every message the service sends.
/// </summary>
public sealed class Viewer : IAsyncDisposable
{
    private static readonly string[] messages =
    {
        "ReceiveInfo", "ReceivePagesRequested", "ReceiveUpdated", "ReceiveFetched", "ReceiveMessageBoxShow",
        "ReceiveSignaturesListed", "ReceiveEmailSubmission", "ReceiveNavigation", "ReceiveAttachment", "ReceiveOpenAttachment"
    };

    private readonly BlockingCollection<(string Name, JToken Payload)> received = new();
    public HubConnection Connection { get; }

    private Viewer(Service service)
    {
        Connection = new HubConnectionBuilder().WithUrl(service.Url + "/xfahub").AddNewtonsoftJsonProtocol().Build();
        foreach (var name in messages)
        {
            Connection.On<JToken>(name, payload => received.Add((name, payload)));
        }
        Connection.On("ReceiveFailedToOpen", () => received.Add(("ReceiveFailedToOpen", null)));
        Connection.On("ReceiveClosed", () => received.Add(("ReceiveClosed", null)));
    }

    public static async Task<Viewer> Connect(Service service)
    {
        var viewer = new Viewer(service);
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await viewer.Connection.StartAsync();
                return viewer;
            }
            catch (Exception) when (attempt < 100)
            {
                await Task.Delay(200);
            }
        }
    }

    public Task Send(string method, params object[] args) => Connection.InvokeCoreAsync(method, args);

    /// <summary>
    /// The next message; it must be the one named.
    /// </summary>
    public JToken Next(string name)
    {
        Assert.True(received.TryTake(out var message, TimeSpan.FromSeconds(20)), "no " + name);
        Assert.Equal(name, message.Name);
        return message.Payload;
    }

    /// <summary>
    /// The first page as the last Open received it.
    /// </summary>
    public JToken FirstPage { get; private set; }

    public async Task<JToken> Open(byte[] pdf)
    {
        await Send("OpenDocument", "data:application/pdf;base64," + Convert.ToBase64String(pdf));
        var info = Next("ReceiveInfo");
        await Send("GetDocumentPages", 0, 1);
        FirstPage = Next("ReceivePagesRequested")["pages"][0];
        return info;
    }

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
