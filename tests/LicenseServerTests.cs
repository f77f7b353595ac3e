/*
 * Tests licence-server checks over HTTP and net.tcp against a server hosted in-process on
 * loopback, and against endpoints where nothing listens. Each path must report LicenseRejected on
 * a refusal and ValidationFailed when the server cannot be reached. Timers of monitors and
 * sessions must be disposed, and session channels closed.
 */
extern alias server;
using System;
using System.ServiceModel;
using System.Threading;
using Encryption;
using Licensing;
using Xunit;
using LicenseDecryptor = Licensing.ComponentLicenseProvider.LicenseDecryptor;
using RefusingLicenseServer = server::LicenseServer.RefusingLicenseServer;

namespace Licensing.Tests
{
	/// <summary>
	/// Against the stand-in licence server on 127.0.0.1, which refuses every request, and against
	/// no server at all. Only the trial message is on, and the message starts the retry timer, so
	/// RetryTimer tells a refusal (trial message) from a failure (licence message).
	/// </summary>
	public class LicenseServerTests : LicensingTest
	{
		/// <summary>
		/// Fresh ports for each test instance, used for the HTTP and TCP endpoints of the hosted
		/// server.
		/// </summary>
		private readonly int httpPort = FreePort();
		private readonly int tcpPort = FreePort();

		private static LicenseDecryptor TrialMessageOnly()
		{
			// Turns Option52 off and points both endpoints at other free ports, so any path a test
			// does not configure has nothing listening.
			ComponentLicenseProvider.IsActivated = true;
			LicenseDecryptor options = new LicenseDecryptor();
			options.Option52 = false;
			options.Option02 = "http://127.0.0.1:" + FreePort() + "/";
			options.Option03 = "net.tcp://127.0.0.1:" + FreePort() + "/";
			return options;
		}

		/// <summary>
		/// This timer never fires. A test installs it and calls the callback by hand, and a later
		/// Change that throws ObjectDisposedException shows that the code disposed it.
		/// </summary>
		private static Timer IdleTimer()
		{
			return new Timer(state => { }, null, Timeout.Infinite, Timeout.Infinite);
		}

		[Fact]
		public void HttpServerRefusalIsRejectedAndNoServerFails()
		{
			LicenseDecryptor options = TrialMessageOnly();
			options.Option02 = "http://127.0.0.1:" + httpPort + "/";
			ServiceHost host = RefusingLicenseServer.Start(httpPort, tcpPort);
			ValidationResult result = ValidationResult.Valid;
			try
			{
				// The server answers this input with {1}, which shows the HTTP cipher call reaches
				// it.
				Assert.Equal(new byte[] { 1 }, CipherFacade.ApplyCipher(options.Option02, new byte[] { 0, 1, 2 }));
				Assert.False(ComponentLicenseProvider.ValidateWithLicenseServer(ComponentLicenseProvider.KeyBytes, ComponentLicenseProvider.IvBytes, new byte[] { 5 }, options, options, ref result, false));
				Assert.Equal(ValidationResult.LicenseRejected, result);
				Assert.NotNull(ComponentLicenseProvider.LicenseCheckTask.RetryTimer);
				// A monitor whose check is refused must dispose its check timer.
				ComponentLicenseProvider.LicenseMonitor monitor = new ComponentLicenseProvider.LicenseMonitor(1UL, new byte[] { 9 }, Guid.NewGuid(), 2, options.Option02, 60, options);
				monitor.checkTimer = IdleTimer();
				monitor.OnCheck(null);
				Assert.Throws<ObjectDisposedException>(() => monitor.checkTimer.Change(0, 0));
			}
			finally
			{
				host.Close();
			}

			// Reset so the next assertion can show that no retry timer is started when the server
			// cannot be reached.
			ComponentLicenseProvider.LicenseCheckTask.RetryTimer = null;
			Assert.False(ComponentLicenseProvider.ValidateWithLicenseServer(ComponentLicenseProvider.KeyBytes, ComponentLicenseProvider.IvBytes, new byte[] { 5 }, options, options, ref result, false));
			Assert.Equal(ValidationResult.ValidationFailed, result);
			Assert.Null(ComponentLicenseProvider.LicenseCheckTask.RetryTimer);
		}

		[Fact]
		public void TcpServerRefusalIsRejectedAndNoServerFails()
		{
			LicenseDecryptor options = TrialMessageOnly();
			options.Option03 = "net.tcp://127.0.0.1:" + tcpPort + "/";
			ServiceHost host = RefusingLicenseServer.Start(httpPort, tcpPort);
			ValidationResult result = ValidationResult.Valid;
			string sessionId;
			try
			{
				Assert.False(ComponentLicenseProvider.ValidateViaTcp(ComponentLicenseProvider.KeyBytes, ComponentLicenseProvider.IvBytes, options, options, ref result, false, true, out sessionId, SecurityMode.None, null));
				Assert.Equal(ValidationResult.LicenseRejected, result);
				// A refused TCP check leaves an empty session id.
				Assert.Equal("", sessionId);
			}
			finally
			{
				host.Close();
			}

			Assert.False(ComponentLicenseProvider.ValidateViaTcp(ComponentLicenseProvider.KeyBytes, ComponentLicenseProvider.IvBytes, options, options, ref result, true, false, out sessionId, SecurityMode.None, null));
			Assert.Equal(ValidationResult.ValidationFailed, result);
		}

		[Fact]
		public void SessionReconnectsOnceOnRenewalAndClosesAtTheEnd()
		{
			LicenseDecryptor options = TrialMessageOnly();
			NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
			string endpoint = "net.tcp://127.0.0.1:" + tcpPort + "/";
			ServiceHost host = RefusingLicenseServer.Start(httpPort, tcpPort);
			try
			{
				ChannelFactory<IByteTransformService> factory = new ChannelFactory<IByteTransformService>(binding, new EndpointAddress(endpoint));
				// Aborted before use, so OnRenew has to obtain a new channel to reach the server.
				IByteTransformService failed = factory.CreateChannel();
				((ICommunicationObject)failed).Abort();
				ComponentLicenseProvider.ServiceLicenseSession session = new ComponentLicenseProvider.ServiceLicenseSession(1UL, new byte[] { 9 }, Guid.NewGuid(), 2, endpoint, 60, options, failed, factory);
				session.Binding = binding;
				session.RenewTimer = IdleTimer();
				ComponentLicenseProvider.ServiceLicenseSession.Register(session.SessionId, session);
				session.OnRenew(null);
				// The refused renewal disposes the renew timer and starts the retry timer.
				Assert.Throws<ObjectDisposedException>(() => session.RenewTimer.Change(0, 0));
				Assert.NotNull(ComponentLicenseProvider.LicenseCheckTask.RetryTimer);
				ChannelFactory<IByteTransformService> other = new ChannelFactory<IByteTransformService>(binding, new EndpointAddress(endpoint));
				IByteTransformService open = other.CreateChannel();
				ComponentLicenseProvider.ServiceLicenseSession second = new ComponentLicenseProvider.ServiceLicenseSession(3UL, new byte[0], Guid.NewGuid(), 4, endpoint, 60, options, open, other);
				second.RenewTimer = IdleTimer();
				ComponentLicenseProvider.ServiceLicenseSession.Register(second.SessionId, second);
				// CloseAll(true) disposes the timers of the registered sessions and closes their
				// channels.
				ComponentLicenseProvider.ServiceLicenseSession.CloseAll(true);
				Assert.Throws<ObjectDisposedException>(() => second.RenewTimer.Change(0, 0));
				Assert.Equal(CommunicationState.Closed, ((ICommunicationObject)open).State);
			}
			finally
			{
				host.Close();
			}
		}
	}
}
