/*
 * Contract of the service that holds the CIM's resources and config and applies triggers to them.
 * Initialize and ReInitialize prepare it, and Fire applies a trigger command to one resource,
 * yielding the resulting transition or null. The On… callbacks pass hub commands on together with
 * the CimResource they target.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.Messaging.Messages.FxoFlash;
using CimClient.Core.Messaging.Messages.RadioChannel;
using CimClient.Infrastructure;

namespace CimClient.Core.State;

public interface IStateService
{
    Func<UpdateConfig, int, Task<bool>>? OnUpdateConfig { get; set; }
    Func<Vocal.TriggerCommand, Task>? OnVocalTriggerCommand { get; set; }
    Func<PttStateChanged, CimResource, Task>? OnPttStateChanged { get; set; }
    Func<Dial, CimResource, Task>? OnDial { get; set; }
    Func<DtmfPressed, CimResource, Task>? OnDtmfPressed { get; set; }
    Func<DtmfReleased, CimResource, Task>? OnDtmfReleased { get; set; }
    Func<ChangeRadioChannel, CimResource, Task>? OnChangeRadioChannel { get; set; }
    Func<FlashLine, CimResource, Task>? OnFlashLine { get; set; }
    Func<Task<bool>>? OnDisconnected { get; set; }
    List<CimResource> CimResources { get; }
    CimConfig? CimConfig { get; }

    Task<bool> Initialize();
    Task<bool> ReInitialize();
    Task SendStatusToArtemis(ICimAdapter cimAdapter);
    Task<Transition?> Fire(TriggerCommand triggerCommand, CimResource cimResource);
}
