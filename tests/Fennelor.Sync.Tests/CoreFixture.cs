/*
 * The Core stand-in started in this process on a free loopback port: once, shared by the test
 * classes of the "core" collection, or one of a test's own (CoreInstance), which can stop and come
 * back on the same address with the same accounts and items. Sign-in runs through the real
 * LoopbackSignIn: the "browser" GETs the authorize address and follows its redirect to the
 * loopback listener.
 */
using Fennelor.Sync.Api;
using Fennelor.Sync.Auth;
using Fennelor.Sync.WindowsHost;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Fennelor.Sync.Tests;

[CollectionDefinition("core")]
public sealed class CoreCollection : ICollectionFixture<CoreFixture>;

public sealed class CoreFixture : IAsyncLifetime
{
    private static readonly HttpClient Browser = new();
    private CoreInstance _server = null!;

    public Uri Core => _server.Core;

    public async Task InitializeAsync() => _server = await CoreInstance.StartAsync();

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>A signed-in session, as the desktop program's SyncHost makes one.</summary>
    public async Task<(TokenManager Tokens, CoreClient Api)> SignInAsync()
    {
        var tokens = new TokenManager(Core, new MemoryTokenStore());
        tokens.Accept(await SignInTokensAsync());
        return (tokens, new CoreClient(Core, tokens));
    }

    public Task<TokenSet> SignInTokensAsync() => SignInTokensAsync(Core);

    /// <summary>Runs LoopbackSignIn, with a browser that opens the authorize address.</summary>
    public static async Task<TokenSet> SignInTokensAsync(Uri core)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await LoopbackSignIn.RunAsync(core, uri =>
            _ = Browser.GetStringAsync(uri)
                .ContinueWith(t => { if (t.IsFaulted) cts.Cancel(); }, TaskScheduler.Default), null, cts.Token);
    }
}

public sealed class CoreInstance : IAsyncDisposable
{
    private WebApplication _app;

    private CoreInstance(WebApplication app) => _app = app;

    public Uri Core => new(_app.Urls.First().TrimEnd('/') + "/");

    public static async Task<CoreInstance> StartAsync()
    {
        var app = CoreServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new CoreInstance(app);
    }

    public Task StopAsync() => _app.StopAsync();

    public async Task RestartAsync()
    {
        var (address, state) = (Core.AbsoluteUri.TrimEnd('/'), _app.Services.GetRequiredService<global::Core>());
        await _app.DisposeAsync();
        _app = CoreServerApp.Build(["--urls", address], state);
        await _app.StartAsync();
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
