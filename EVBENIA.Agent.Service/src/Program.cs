/*
 * Builds a generic host that runs AgentWorker as a hosted service with Windows service
 * integration, and blocks in Run until the host shuts down.
 */
using EVBENIA.Agent.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

internal class Program
{
    private static void Main(string[] args)
    {
        IHost host = Host.CreateDefaultBuilder(args)
            .ConfigureServices(services =>
            {
                services.AddHostedService<AgentWorker>();
            })
            .UseWindowsService()
            .Build();

        host.Run();
    }
}
