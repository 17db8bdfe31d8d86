using System;
using System.Net.Http;
using System.Threading.Tasks;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.security;

namespace LiveCaptionsTranslator.tts;

/// <summary>
/// Groups a personal-voice session's credential, resource and runtime ids, verification step and
/// usage-recording callback.
/// </summary>
internal sealed record PersonalVoiceWebSocketAccess(AlibabaRecognitionCredentials Credential, string ResourceId, string RuntimeId, Action Verify, Func<ClientUsageReport, bool, Task> RecordUsage);
