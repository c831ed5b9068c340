/*
 * Runs a loop that calls the hub connection every two seconds until the host stops, logging each
 * failure and logging the started message only once, after the first success.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EVBENIA.Agent.Service.HubClients;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EVBENIA.Agent.Service
{
    public class AgentWorker : BackgroundService
    {
        private readonly ILogger<AgentWorker> _logger;

        public AgentWorker(ILogger<AgentWorker> logger)
        {
            _logger = logger;
        }
        protected async override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("ADSSP client starting: {time}", DateTimeOffset.Now);
            // Cleared on the first success so that later successful passes log nothing.
            var isFirst=true;
            while (!stoppingToken.IsCancellationRequested)
            {
                var result = HubClient.ConnectToHub(true);
                if (result.IsSuccess==false)
                {
                    _logger.LogInformation($"Error occured while connecting to ADSSP HUB: {DateTimeOffset.Now} \nException {result.ErrorDetails}");
                }
                else if(isFirst)
                {
                    isFirst = false;
                    _logger.LogInformation("ADSSP client started: {time}", DateTimeOffset.Now);
                }
                // Passing the token ends the delay on shutdown by throwing a cancellation
                // exception, rather than waiting the full two seconds.
                await Task.Delay(2000, stoppingToken);
            }
        }
    }
}
