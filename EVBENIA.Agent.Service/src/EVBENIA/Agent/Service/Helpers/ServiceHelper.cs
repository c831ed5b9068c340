/*
 * Restarts a Windows service in one of two ways. One goes through the service control manager,
 * waiting for each state change and logging the outcome. The other launches PowerShell's
 * Restart-Service and does not wait for it.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using EVBENIA.Contracts.Helpers;

namespace EVBENIA.Agent.Service.Helpers
{
    public static class ServiceHelper
    {
        public static void RestartWindowsService(string serviceName)
        {
            try
            {
                using var service = new ServiceController(serviceName);
                if (service.Status.Equals(ServiceControllerStatus.Running) || service.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    service.Stop();
                }

                // WaitForStatus has no timeout here, so this blocks until the service reports
                // Stopped. It is also reached when the service was already stopped and no Stop was
                // issued.
                service.WaitForStatus(ServiceControllerStatus.Stopped);
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running);

                LoggerHelper.LogClientMessage("Sync service restarted successfully.", true, true, "");
            }
            catch (Exception ex)
            {
                LoggerHelper.LogClientMessage("Unable to restart sync service. Exception => " + ex.Message, false, true, "RestartWindowsService");
            }
        }

        public static void RestartService(string serviceName)
        {
            // Single quotes are doubled so the name stays inside PowerShell's single-quoted
            // literal. Double quotes are dropped because the whole command is wrapped in double
            // quotes on the command line. For example, my'svc becomes 'my''svc'.
            var safeServiceName = (serviceName ?? string.Empty).Replace("'", "''").Replace("\"", string.Empty);
            string restartCmd = "Restart-Service '" + safeServiceName + @"'";
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = @"powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy unrestricted \"{restartCmd}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Starts the process and returns without waiting, so the restart's result is never
            // checked; only the handle to it is released.
            Process.Start(psi)?.Dispose();
        }
    }
}
