/*
 * Parses "key=value" command-line arguments into a dictionary, then builds a generic host with the
 * settings service and server as singletons and the controller as a hosted service. Options are
 * bound from the "MazakApiAdapterOptions" configuration section, then overridden by the parsed
 * arguments, and the host runs until shutdown.
 */
using System;
using System.Linq;
using BrameNia.Machine.MazakApiAdapter.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BrameNia.Machine.MazakApiAdapter;

class Program
{
    public static void Main(string[] args)
    {
        var argsDictionary = args
            .Select(a =>
            {
                // The limit of 2 keeps any later '=' in the value, so "--NamedPipeName=a=b" yields
                // the key "--NamedPipeName" and the value "a=b".
                return a.Split(new[] { '=' }, 2);
            }).GroupBy(a =>
            {
                return a[0];
            }, a =>
            {
                if (a.Length is 2)
                {
                    return a[1];
                }

                // An argument with no '=' is kept as a key whose value is null.
                return null;
            }).ToDictionary(g => g.Key, g =>
            {
                // When a key repeats, the first occurrence wins.
                return g.FirstOrDefault() ?? null;
            });
        
        HostApplicationBuilder builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton<SettingsService>();
        builder.Services.AddSingleton<MazakApiAdapterServer>();
        builder.Services.Configure<MazakApiAdapterOptions>(builder.Configuration.GetSection("MazakApiAdapterOptions"));
        // PostConfigure runs after the section binding, so command-line values take precedence.
        builder.Services.PostConfigure<MazakApiAdapterOptions>(mazakApiAdapterOptions =>
        {
            if (argsDictionary.TryGetValue("--NamedPipeName", out string? namedPipeNameArg))
            {
                mazakApiAdapterOptions.NamedPipeName = namedPipeNameArg;
            }
            if (argsDictionary.TryGetValue("--IsShutdownAfterDisconnect", out string? isShutdownArg))
            {
                // Only a case-insensitive "true" sets the flag; any other value, or none, sets it
                // false.
                mazakApiAdapterOptions.IsShutdownAfterDisconnect = isShutdownArg?.ToLower() == "true";
            }
        });
        builder.Services.AddHostedService<MazakApiController>();
        IHost host = builder.Build();
        host.Run();
    }
}
