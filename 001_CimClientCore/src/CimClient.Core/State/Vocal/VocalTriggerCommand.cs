/*
 * Tells the vocal side what to do to a given resource. StateService builds one with
 * StopTransmitting for PlaceOnHold and hands it to OnVocalTriggerCommand.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.State;

namespace CimClient.Core.State.Vocal
{
    public class TriggerCommand
    {
        public Trigger Trigger { get; set; }
        public string? DialString { get; set; }
        public CimResource CimResource { get; set; }

        public TriggerCommand(Trigger trigger, CimResource cimResource)
        {
            Trigger = trigger;
            CimResource = cimResource;
        }
    }
}
