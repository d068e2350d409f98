/*
 * Carries out vocal commands for CIM resources. It moves a shared radio transmit channel between
 * conferences, hangs up and re-answers when another resource is using that shared channel, and
 * arms a guard tone timer. It also dials numbers and DTMF digits, changes radio channels and
 * flashes phone lines. The methods share state held on each CimResource, such as the TxChannel
 * OnCall flag, DialingNumber, the DTMF semaphore and FlashingLine, plus the _guardToneTimers
 * dictionary keyed by transmit EAM channel id. Whenever a conference transfer cannot be made or
 * fails, it falls back to rejoining the SIP conference.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.Messaging.Messages.Errors;
using CimClient.Core.Messaging.Messages.FxoFlash;
using CimClient.Core.Messaging.Messages.RadioChannel;
using CimClient.Core.State;
using CimClient.Infrastructure;
using CimClient.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace CimClient.Core.Vocal
{
	public partial class VocalManager : IVocalManager
	{
		/// <summary>
		/// Moves cimResource's transmit SIP address from onCallCimResource's conference to
		/// cimResource's own conference. It sends a TransferConferenceChannel message and, only
		/// when that succeeds, marks this transmit channel as on call.
		/// </summary>
		private async Task RadioTransferTxChannelToAnotherConference(
			CimResource cimResource,
			CimResource onCallCimResource
		)
		{
			_logger.LogInformation(cimResource.GetChannelInfo() + " shared tx channel detected transferring");
			var fromConferenceExtension = onCallCimResource.ConferenceChannel;
			var toConferenceExtension = cimResource.ConferenceChannel;
			var resourceSipAddress = cimResource.TxChannel.SipAddress;
			// All three values go into the transfer message, so if any one is null or empty the
			// transfer is skipped in favour of a plain conference join.
			if (string.IsNullOrEmpty(fromConferenceExtension) ||
			    string.IsNullOrEmpty(toConferenceExtension) ||
			    string.IsNullOrEmpty(resourceSipAddress))
			{
				await RadioJoinTxChannelToSipConference(cimResource, true);
				return;
			}

			_logger.LogInformation(cimResource.GetChannelInfo() +
			                       $" transferring ({resourceSipAddress}:[from:{fromConferenceExtension} => to:{toConferenceExtension}])");
			var transferConferenceChannel = new TransferConferenceChannel(fromConferenceExtension,
				toConferenceExtension, resourceSipAddress);
			var success = await _client.Messaging.SendTransferConferenceChannelMessage(
				cimResource.CimId,
				transferConferenceChannel
			);
			_logger.LogInformation(cimResource.GetChannelInfo() +
			                       $" transferred status ({resourceSipAddress}:[from:{fromConferenceExtension} => to:{toConferenceExtension}], transferred:{success})");
			if (!success)
			{
				await RadioJoinTxChannelToSipConference(cimResource, true);
				return;
			}

			ClearSharedTxChannelOnCallFlag(cimResource);
			// This is set after ClearSharedTxChannelOnCallFlag, so whatever that call clears, this
			// resource ends up flagged as on call.
			cimResource.TxChannel.OnCall = true;
		}

		/// <summary>
		/// Does nothing if no other resource is using the shared transmit channel. In
		/// forever-conferencing mode it transfers the channel instead of hanging up. Otherwise it
		/// hangs up the FXO transmit channel, and if the other resource is still in the OnCall
		/// state, it answers that resource's receive channel back into its own conference.
		/// </summary>
		private async Task HangupAndSwitchSharedTxUsedByRx(CimResource cimResource, bool hungUp = false)
		{
			var cimResourceForSharedTxUsedByRx = GetCimResourceForSharedTxUsedByRx(cimResource);
			if (cimResourceForSharedTxUsedByRx == null) return;
			if (cimResourceForSharedTxUsedByRx.Id == cimResource.Id) return;

			if (_isRadioSipConferencingForever)
			{
				await RadioTransferTxChannelToAnotherConference(cimResourceForSharedTxUsedByRx, cimResource);
				return;
			}

			// A true hungUp means the caller has already handled the hang-up, so the switch back
			// to the default radio channel is skipped.
			if (!hungUp)
				await ChangeRadioChannel(cimResource, cimResource.DefaultRadioChannelId, Messaging.Messages.RadioChannel.Reason.HangUp);
			_logger.LogInformation(
				cimResource.GetChannelInfo() + " SharedTxUsedByRx detected hanging up and switching the conference (" +
				cimResourceForSharedTxUsedByRx.GetChannelInfo() + ")");
			await _vocal.FxoHangUp(cimResourceForSharedTxUsedByRx.TxChannel.EamChannelId);
			ClearSharedTxChannelOnCallFlag(cimResourceForSharedTxUsedByRx);

			var isResourceOnCall =
				cimResourceForSharedTxUsedByRx.CurrentCimResourceState == CimResourceState.OnCall;
			// The transmit flag stays set only while the other resource is OnCall, and HangupRadio
			// gets true as its second argument only when it is not.
			cimResourceForSharedTxUsedByRx.TxChannel.OnCall = isResourceOnCall;
			await HangupRadio(cimResourceForSharedTxUsedByRx, !isResourceOnCall);

			if (isResourceOnCall)
			{
				_logger.LogInformation(
					cimResource.GetChannelInfo() +
					$" was OnCall switching conference ({cimResourceForSharedTxUsedByRx.GetChannelInfo()}, conference#:{cimResourceForSharedTxUsedByRx.ConferenceChannel})");
				var status =
					await _vocal.AnswerIncomingCall(cimResourceForSharedTxUsedByRx.RxChannel.EamChannelId,
						cimResourceForSharedTxUsedByRx.ConferenceChannel);
				_logger.LogInformation(
					cimResource.GetChannelInfo() +
					$" was OnCall switching conference ({cimResourceForSharedTxUsedByRx.GetChannelInfo()}, conference#:{cimResourceForSharedTxUsedByRx.ConferenceChannel}, status:{status})");
				// The shared transmit channel counts as on call only when the answer returned
				// ErrorType.Ok.
				cimResourceForSharedTxUsedByRx.TxChannel.OnCall = status == CimClient.Infrastructure.Dtos.ErrorType.Ok;
			}
		}

		/// <summary>
		/// Returns the first resource whose transmit EAM channel id matches and is flagged OnCall,
		/// or null when none matches or the match is cimResource itself.
		/// </summary>
		private CimResource RadioCimResourceOfSharedTxChannelOnAnotherCall(CimResource cimResource)
		{
			var cimResourceForSharedTxUsedByRx = _stateService.CimResources.Find(cr =>
				cr.TxChannel.EamChannelId == cimResource.TxChannel.EamChannelId &&
				cr.TxChannel.OnCall);
			_logger.LogInformation(
				cimResource.GetChannelInfo() + " OnCall resource " + cimResourceForSharedTxUsedByRx?.GetChannelInfo());
			if (cimResourceForSharedTxUsedByRx == null) return null;
			return cimResourceForSharedTxUsedByRx.Id == cimResource.Id ? null : cimResourceForSharedTxUsedByRx;
		}

		/// <summary>
		/// Any running timer for this transmit channel is stopped first, so a timeout of 0 leaves
		/// no timer at all. The timer fires once, because AutoReset is false, and then calls
		/// StopRadioGuardTone. Resources sharing a transmit channel share one dictionary slot.
		/// </summary>
		private void RadioStartGuardToneTimer(CimResource cimResource)
		{
			StopGuardToneTimer(cimResource);
			if (cimResource.RadioTransmitTimeoutInMs == 0)
			{
				return;
			}

			_logger.LogInformation(cimResource.GetChannelInfo() + " starting guard tone timer");
			var guardToneTimer = new Timer(cimResource.RadioTransmitTimeoutInMs);
			guardToneTimer.AutoReset = false;
			guardToneTimer.Elapsed += async (_, _) => { await StopRadioGuardTone(cimResource); };
			_guardToneTimers[cimResource.TxChannel.EamChannelId] = guardToneTimer;

			try
			{
				guardToneTimer.Start();
			}
			catch (ObjectDisposedException e)
			{
				_logger.LogInformation(cimResource.GetChannelInfo() + " StartGuardToneTimer already disposed");
				_logger.LogDebug(e.StackTrace);
			}
		}

		/// <summary>
		/// A non-null DialingNumber marks a dial in progress and blocks a second one until it is
		/// cleared.
		/// </summary>
		private async Task OnDial(Dial dial, CimResource cimResource)
		{
			if (string.IsNullOrEmpty(dial.DialString))
			{
				_logger.LogWarning(cimResource.GetChannelInfo() + " failed to dial `" + dial.DialString +
				                   "` invalid dial string");
				return;
			}

			if (cimResource.DialingNumber != null)
			{
				_logger.LogWarning(
					cimResource.GetChannelInfo() + $" failed to dial `{dial.DialString}` already dialing `{cimResource.DialingNumber}`");
				return;
			}

			cimResource.DialingNumber = dial.DialString;

			var prefix = cimResource.AutodialPrefix ?? "";
			var dialString = dial.DialString ?? "";
			dialString = prefix + dialString;
			// Only digits, '#', '*' and ',' are kept. For example, prefix "9" with "(555) 12-34"
			// becomes "95551234".
			dialString = new string(dialString.ToCharArray().Where(c => char.IsDigit(c) || c == '#' || c == '*' || c == ',').ToArray());
			if (string.IsNullOrEmpty(dialString))
			{
				_logger.LogWarning(cimResource.GetChannelInfo() + $" failed to dial ({dial.DialString} => {dialString}) invalid dial string");
				// Cleared here so that a string with no usable characters does not block later
				// dials.
				cimResource.DialingNumber = null;
				return;
			}

			_logger.LogInformation(cimResource.GetChannelInfo() + $" dialing [{dial.DialString} => {dialString}]");
			// Waits 3000 ms when no CIM config is loaded.
			await Task.Delay(_stateService.CimConfig?.DtmfInitialDelayInMs ?? 3_000);
			await _vocal.FxoDial(cimResource.TxChannel.EamChannelId, dialString, 150, null, true);
			cimResource.DialingNumber = null;
		}

		/// <summary>
		/// Calls are serialized per resource through its semaphore. Filtered digits are appended to
		/// OutgoingDtmfDigits and dialed with a fresh cancellation source stored on the resource.
		/// The finally block always pauses and then releases the semaphore.
		/// </summary>
		private async Task OnDtmfPressed(DtmfPressed dtmfPressed, CimResource cimResource)
		{
			try
			{
				await cimResource.DtmfPressedSemaphoreSlim.WaitAsync();
				var dtmf = dtmfPressed.Dtmf ?? "";
				dtmf = new string(dtmf.ToCharArray().Where(c => char.IsDigit(c) || c == '#' || c == '*' || c == ',').ToArray());
				// Returning here still runs the finally block, so the gap is kept and the
				// semaphore is released.
				if (string.IsNullOrEmpty(dtmf))
				{
					_logger.LogWarning(
						cimResource.GetChannelInfo() + $" failed to dial dtmf ({dtmfPressed.Dtmf} => {dtmf}) invalid dtmf");
					return;
				}
				cimResource.OutgoingDtmfDigits += dtmf;

				_logger.LogInformation(cimResource.GetChannelInfo() + " dtmf pressed (digits:" + dtmfPressed.Dtmf + ")");
				cimResource.DtmfCancellationTokenSource = new CancellationTokenSource();
				await _vocal.FxoDial(cimResource.TxChannel.EamChannelId, dtmf, 20000, cimResource.DtmfCancellationTokenSource, false);
			}
			finally
			{
				cimResource.DtmfCancellationTokenSource = null;
				var dtmfSpaceDuration = _stateService.CimConfig?.DtmfSpaceDurationInMs ?? 100;
				if (dtmfSpaceDuration < 0)
				{
					dtmfSpaceDuration = 0;
				}

				// With no config the gap is 100 and the wait is 180 ms. A negative setting is
				// clamped to 0, which gives 80 ms.
				var minimumDtmfSpaceDuration = 80 + dtmfSpaceDuration;
				await Task.Delay(minimumDtmfSpaceDuration);
				cimResource.DtmfPressedSemaphoreSlim.Release();
			}
		}

		private async Task OnChangeRadioChannel(ChangeRadioChannel changeRadioChannel, CimResource cimResource)
		{
			_logger.LogInformation(cimResource.GetChannelInfo() +
			                       $" change radio channel to ({changeRadioChannel.RadioChannelName} => {changeRadioChannel.RadioChannelId})");
			await ChangeRadioChannel(cimResource, changeRadioChannel.RadioChannelId, changeRadioChannel.Reason);
		}

		private async Task OnFlashLine(FlashLine flashLine, CimResource cimResource)
		{
			// Hook flash is sent only for Phone resources; others just log and return.
			if (cimResource.Type != ResourceType.Phone)
			{
				_logger.LogInformation(cimResource.GetChannelInfo() + " OnFlashLine resource is not Phone");
				return;
			}

			_logger.LogInformation(cimResource.GetChannelInfo() + " OnFlashLine");
			// Set before the flash and reset to false only on failure, so a successful flash
			// leaves it true.
			cimResource.FlashingLine = true;
			var response = await _vocal.FxoHookFlash(cimResource.RxChannel.EamChannelId);
			// Success requires both the Success flag and a ResultCode of 0. Any other code is
			// reported in ErrorFlashingLine as VocalErrorCode.
			if (response.Success && response.ResultCode == 0)
			{
				_logger.LogInformation(cimResource.GetChannelInfo() + " OnFlashLine sending LineFlashed message");
				await _client.Messaging.LineFlashed(new LineFlashed
				{
					OpId = flashLine.OpId,
					OpResourceId = flashLine.OpResourceId,
					CimId = cimResource.CimId,
					CimResourceId = cimResource.Id
				});
			}
			else
			{
				_logger.LogInformation(cimResource.GetChannelInfo() +
				                       $" OnFlashLine sending ErrorFlashingLine message (VocalErrorCode: {response.ResultCode})");
				cimResource.FlashingLine = false;
				await _client.Messaging.ErrorFlashingLine(new ErrorFlashingLine
				{
					OpId = flashLine.OpId,
					OpResourceId = flashLine.OpResourceId,
					CimId = cimResource.CimId,
					CimResourceId = cimResource.Id,
					VocalErrorCode = response.ResultCode.ToString(),
					Error = new Error
					{
						Type = Messaging.Messages.Errors.ErrorType.ErrorFlashingLine,
						Message = response.ResultMessage
					}
				});
			}
		}
	}
}
