using System.ServiceProcess;

/// <summary>
/// The "Hector" service that ServiceInstaller installs; under Mono it runs with mono-service.
/// </summary>
public class HectorWindowsService : ServiceBase
{
    HectorService.Main _main;

    public HectorWindowsService()
    {
        ServiceName = "Hector";
    }

    protected override void OnStart(string[] args)
    {
        _main = new HectorService.Main();
        _main.Start(true);
    }

    protected override void OnStop()
    {
        _main.Stop();
    }

    static void Main()
    {
        Run(new HectorWindowsService());
    }
}
