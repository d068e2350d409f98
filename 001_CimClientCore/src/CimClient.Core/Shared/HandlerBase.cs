/*
 * Gives derived handlers the injected ArtemisRestClient through a protected field.
 */
namespace CimClient.Core.Shared;

public abstract class HandlerBase
{
    protected readonly ArtemisRestClient _client;

    protected HandlerBase(ArtemisRestClient client)
    {
        _client = client;
    }
}
