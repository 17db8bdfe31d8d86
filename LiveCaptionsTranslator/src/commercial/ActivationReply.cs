/*
 * Carries an activation result: success flag, device token, remaining and credited seconds, and
 * features.
 */
using System;

namespace LiveCaptionsTranslator.commercial;

public sealed record ActivationReply(bool Success, string DeviceToken, long RemainingSeconds, string Status, DateTimeOffset ServerTime, string[] Features, long CreditedSeconds = 0);
