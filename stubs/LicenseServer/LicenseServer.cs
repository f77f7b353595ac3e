// Stand-in for the vendor's licence server, which this project cannot have. It hosts
// IByteTransformService on 127.0.0.1 over net.tcp (SecurityMode.None) and HTTP and refuses every
// request: Transform always answers { 1 }. Start: mono LicenseServer.exe HTTP_PORT TCP_PORT
using System;
using System.ServiceModel;
using System.Threading;

namespace LicenseServer
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class RefusingLicenseServer : IByteTransformService
	{
		public byte[] Transform(byte[] data)
		{
			return new byte[] { 1 };
		}

		public static ServiceHost Start(int httpPort, int tcpPort)
		{
			ServiceHost host = new ServiceHost(new RefusingLicenseServer());
			host.AddServiceEndpoint(typeof(IByteTransformService), new BasicHttpBinding() { HostNameComparisonMode = HostNameComparisonMode.Exact }, "http://127.0.0.1:" + httpPort + "/");
			host.AddServiceEndpoint(typeof(IByteTransformService), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + tcpPort + "/");
			host.Open();
			return host;
		}

		public static void Main(string[] args)
		{
			Start(int.Parse(args[0]), int.Parse(args[1]));
			Console.WriteLine("Licence server stand-in on http://127.0.0.1:" + args[0] + "/ and net.tcp://127.0.0.1:" + args[1] + "/, refusing every request.");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
