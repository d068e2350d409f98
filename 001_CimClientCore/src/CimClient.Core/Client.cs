/*
 * Wraps a messaging service passed in at construction and exposes it read-only.
 */
using CimClient.Core.Messaging;
using MediatR;

namespace CimClient.Core
{
	public class Client
	{
		public Client(IMessagingService messagingService)
		{
			Messaging = messagingService;
		}

		public IMessagingService Messaging { get; }
	}
}
