// Finds the FastShell server as the cashier does. Here, run it only with FASTSHELL_DISCOVERY_ADDRESS=127.0.0.1.
using System;
using FastShellNative.Services;

Console.WriteLine($"HasUsableNetworkInterface: {DiscoveryService.HasUsableNetworkInterface()}");
await DiscoveryService.WaitForNetworkAsync();
var url = await DiscoveryService.DiscoverServerAsync();
Console.WriteLine(url ?? "Сервер FastShell в сети не найден.");
