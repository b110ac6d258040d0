// Stand-in for the services of the third-party programs (the AWS replication agent's, Azure Site Recovery's): a
// service that only runs. mono-service names it (-n:<name>, as the Service Control Manager stand-in starts it), so
// this one program serves each service that the installer stand-ins register with it as ImagePath.
using System;
using System.Linq;
using System.ServiceProcess;

class ServiceStandIn : ServiceBase
{
    static void Main()
    {
        string name = Environment.GetCommandLineArgs().Where(a => a.StartsWith("-n:")).Select(a => a.Substring(3)).FirstOrDefault();
        Run(new ServiceStandIn { ServiceName = name ?? "ServiceStandIn" });
    }
}
