/*
 * Controls one Windows service through ServiceController and reports each step on the console.
 * Every operation opens its own controller inside a using block and turns exceptions into a false
 * return, a fallback status or a printed message, so nothing is thrown to callers. Start and stop
 * first confirm installation by listing all services. They then return early if the service is
 * already in the target state, or wait if it is already moving there. Restart chains stop and
 * start, and only starts after the stop succeeded.
 */
using System.ServiceProcess;

namespace JalnoLia.AgentConfig.Services;

/// <summary>
/// Manages Windows Service operations for JalnoLiaAgent
/// </summary>
public class ServiceManager
{
    /// <summary>
    /// Compared with ServiceName using ordinal, case-sensitive ==, so it must match the registered
    /// name exactly.
    /// </summary>
    private const string SERVICE_NAME = "JalnoLiaAgent";
    /// <summary>
    /// Passed to WaitForStatus; if the state is not reached within 30 seconds it throws a timeout
    /// exception, which the catch turns into a false result.
    /// </summary>
    private const int START_TIMEOUT_SECONDS = 30;
    private const int STOP_TIMEOUT_SECONDS = 30;

    /// <summary>
    /// Checks if the JalnoLiaAgent service is installed
    /// </summary>
    public bool IsServiceInstalled()
    {
        try
        {
            // Lists every installed service rather than opening one by name; any exception while
            // listing reports not installed.
            return ServiceController.GetServices()
                .Any(s => s.ServiceName == SERVICE_NAME);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if the JalnoLiaAgent service is running
    /// </summary>
    public bool IsServiceRunning()
    {
        try
        {
            using var service = new ServiceController(SERVICE_NAME);
            // Only Running counts, so StartPending or Paused return false; reading Status for an
            // absent service throws and also yields false.
            return service.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts the JalnoLiaAgent service
    /// </summary>
    public bool StartService()
    {
        try
        {
            if (!IsServiceInstalled())
            {
                Console.WriteLine("❌ Service is not installed");
                return false;
            }

            Console.WriteLine("\n🚀 Starting JalnoLiaAgent service...");

            using var service = new ServiceController(SERVICE_NAME);

            if (service.Status == ServiceControllerStatus.Running)
            {
                Console.WriteLine("✓ Service is already running");
                return true;
            }

            // Waits on the transition already under way instead of sending a second start request.
            if (service.Status == ServiceControllerStatus.StartPending)
            {
                Console.WriteLine("⏳ Service is already starting...");
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(START_TIMEOUT_SECONDS));
                Console.WriteLine("✓ Service started successfully");
                return true;
            }

            service.Start();
            // On timeout this throws, so the method returns false even if the service finishes
            // starting later.
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(START_TIMEOUT_SECONDS));
            Console.WriteLine("✓ Service started successfully");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Failed to start service: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Stops the JalnoLiaAgent service
    /// </summary>
    public bool StopService()
    {
        try
        {
            if (!IsServiceInstalled())
            {
                Console.WriteLine("⚠️  Service is not installed");
                // Returning false here also makes RestartService stop before attempting a start.
                return false;
            }

            Console.WriteLine("\n🛑 Stopping JalnoLiaAgent service...");

            using var service = new ServiceController(SERVICE_NAME);

            if (service.Status == ServiceControllerStatus.Stopped)
            {
                Console.WriteLine("✓ Service is already stopped");
                return true;
            }

            if (service.Status == ServiceControllerStatus.StopPending)
            {
                Console.WriteLine("⏳ Service is already stopping...");
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(STOP_TIMEOUT_SECONDS));
                Console.WriteLine("✓ Service stopped successfully");
                return true;
            }

            // Any state other than Stopped or StopPending reaches here; Stop throws if the service
            // refuses it, and the catch reports the failure.
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(STOP_TIMEOUT_SECONDS));
            Console.WriteLine("✓ Service stopped successfully");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Failed to stop service: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Restarts the JalnoLiaAgent service
    /// </summary>
    public bool RestartService()
    {
        Console.WriteLine("\n🔄 Restarting JalnoLiaAgent service...");

        // A failed or impossible stop, including an uninstalled service, ends the restart without
        // a start attempt.
        if (!StopService())
            return false;

        // Wait a bit before starting
        Thread.Sleep(2000);

        // The restart result reflects only the start, after the two-second pause.
        return StartService();
    }

    /// <summary>
    /// Gets the current service status
    /// </summary>
    public ServiceControllerStatus GetServiceStatus()
    {
        try
        {
            using var service = new ServiceController(SERVICE_NAME);
            return service.Status;
        }
        catch
        {
            // Any failure, including an absent service, maps to Stopped, so this cannot tell
            // absent from stopped; IsServiceInstalled does that.
            return ServiceControllerStatus.Stopped;
        }
    }

    /// <summary>
    /// Displays service status information
    /// </summary>
    public void DisplayServiceStatus()
    {
        try
        {
            if (!IsServiceInstalled())
            {
                Console.WriteLine("\n⚠️  JalnoLiaAgent is not installed");
                return;
            }

            using var service = new ServiceController(SERVICE_NAME);
            Console.WriteLine($"\n📊 Service Status: {service.Status}");
            Console.WriteLine($"   Display Name: {service.DisplayName}");
            Console.WriteLine($"   Can Stop: {service.CanStop}");
            Console.WriteLine($"   Can Pause: {service.CanPauseAndContinue}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"\n❌ Failed to get service status: {ex.Message}");
        }
    }
}
