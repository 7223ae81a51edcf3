/*
 * A named-pipe client to a server on the local machine, by default named "selmeNex". It sends
 * service requests and exposes the base peer's connection events and state through the interface.
 * The restart flag has two forms: a local config flag, and requests to the service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Common.Messaging;
using SelmeNex.Common.Messaging.NamedPipePeers;
using SelmeNex.Domain.Interfaces;
using SelmeNexService.Contracts;

namespace SelmeNex.Domain.Services.Application
{
	public class SelmeNexServiceClient : ClientNamedPipePeer, ISelmeNexServiceClient
	{
		private readonly IReplayAppConfigManager _cfg;

		public SelmeNexServiceClient(IReplayAppConfigManager cfg, IValidServiceMessageProvider provider,	string serverName = "selmeNex")
			: base(".", serverName, provider, null)
		{
			_cfg = cfg;
		}

		public void Start()
		{
			base.Start(CancellationToken.None);
		}

		public Task RequestRegistryConfigAsync()
		{
			return base.RequestAsync(new DisableRegistryFeaturesClientRequest());
		}

		/// <summary>
		/// Sets only the local config flag; no pipe message is sent, and the method finishes
		/// synchronously.
		/// </summary>
		public async Task RegisterForRestart()
		{
			_cfg.Modify(c =>
			{
				c.ShouldCleanSafe = true;
			});
		}

		public async Task<bool> HasRegisteredForRestart()
		{
			// Read-once: the flag is cleared after reading, so a RegisterForRestart followed by
			// two calls gives true, then false.
			var registered = _cfg.Get().ShouldCleanSafe;
			_cfg.Modify(c =>
				{
					c.ShouldCleanSafe = false;
				});
			
			return registered;
		}

		public async Task<bool> HasRegisteredForRestartProper()
		{
			// Sends the HasRegisteredForRestart request over the pipe and returns the service's
			// bool answer.
			return await base.RequestAsync<bool>(new HasRegisteredForRestart());
		}
		public async Task RegisterForRestartProper()
		{
			await base.RequestAsync(new RegisterForRestart());
		}

		event EventHandler ISelmeNexServiceClient.Connected
		{
			add => base.Connected += value;
			remove => base.Connected -= value;
		}

		event EventHandler<Exception> ISelmeNexServiceClient.Error
		{
			add => base.Error += value;
			remove => base.Error -= value;
		}

		event EventHandler ISelmeNexServiceClient.Disconnected
		{
			add => base.Disconnected += value;
			remove => base.Disconnected -= value;
		}

		bool ISelmeNexServiceClient.IsConnected => base.IsConnected;
		void ISelmeNexServiceClient.Stop()
		{
			base.Stop();
		}
	}
}
