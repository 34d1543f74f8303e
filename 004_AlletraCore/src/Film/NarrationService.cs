/*
 * Produces narration audio for a text by trying routes in a fixed list. The list has the user's
 * personal ElevenLabs key first, only when own keys are allowed and such a key exists, and then
 * the included Alletra route. SpeakAsync builds this list and hands it to a FallbackRunner, and
 * Plan returns the same labels so they can be shown. Both routes run under a 120-second limit and
 * end in Send. Send accepts only status 200 with usable MP3 bytes, and turns timeouts and network
 * errors into ClaudeFailure values.
 */
namespace Alletra.Core.Film; // alletra.LIBRARY.Film.Production

	/// <summary>
/// Narrates a cut. Order is fixed and visible, and the user's own key is never used unless they asked for it.
	/// </summary>
public sealed class NarrationService
{
private readonly System.Net.Http.HttpClient http;
private IntegrationsModel integrations;
private AlletraAi alletra;
private readonly FallbackRunner runner;
/// <summary>
/// Passing no runner, or null, falls back to FallbackRunner.Shared.
/// </summary>
public NarrationService(System.Net.Http.HttpClient http, IntegrationsModel integrations, AlletraAi alletra, FallbackRunner runner = null) { this.http = http; this.integrations = integrations; this.alletra = alletra; this.runner = runner ?? FallbackRunner.Shared; }
// The one override of an otherwise fixed hostname.
public static string ElevenLabsBase => ClaudeEndpoints.Environment("ALLETRA_ELEVENLABS_URL") is { Length: > 0 } r ? r.TrimEnd('/') : "https://api.elevenlabs.io";
		/// <summary>The routes the fallback path may take, in order.</summary>
public List<string> Plan()
{
var order = new List<string>();
// This uses the same condition and label as the first route in SpeakAsync; if the two drift apart,
// the plan shown no longer matches the routes that run.
if (integrations.OwnKeysAllowed && integrations.PersonalKey(IntegrationProvider.ElevenLabs) is { }) order.Add("Your ElevenLabs key");
order.Add("Alletra · ElevenLabs"); return order;
}
public Task<byte[]> SpeakAsync(string text, string emotion, string voice, CancellationToken cancel = default)
{
// The body is built once and shared by both routes, so each route sends the same text and emotion.
string body = Voiceover.SpeechBody(text, emotion);
var routes = new List<FallbackRoute<byte[]>>();
if (integrations.OwnKeysAllowed && integrations.PersonalKey(IntegrationProvider.ElevenLabs) is { } key)
routes.Add(new("Your ElevenLabs key", c => Own(body, voice, key, c)));
routes.Add(new("Alletra · ElevenLabs", c => Included(body, voice, c)));
return runner.RunAsync<byte[]>(routes, cancel);
}
private async Task<byte[]> Own(string body, string voice, string key, CancellationToken cancel)
{
// The linked token fires on a caller cancel or after 120 seconds; Send tells the two apart by
// checking cancel.
using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel); limit.CancelAfter(TimeSpan.FromSeconds(120));
using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,
ElevenLabsBase + "/v1/text-to-speech/" + Uri.EscapeDataString(voice) + "?output_format=mp3_44100_128")
{ Content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json") };
// TryAddWithoutValidation adds the key header without running HttpClient's header-format checks.
request.Headers.TryAddWithoutValidation("xi-api-key", key);
return await Send(request, limit.Token, cancel, own: true).ConfigureAwait(false);
}
private async Task<byte[]> Included(string body, string voice, CancellationToken cancel)
{
using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel); limit.CancelAfter(TimeSpan.FromSeconds(120));
System.Net.Http.HttpRequestMessage request;
// The filter lets a caller cancel pass through as OperationCanceledException; only the 120-second
// limit becomes a Timeout failure.
try { request = await alletra.RequestAsync("elevenlabs", body, voice, false, limit.Token).ConfigureAwait(false); }
catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
{ throw new ClaudeFailure("Alletra's voice service didn't answer in time.", ClaudeErrorKind.Timeout, 0); }
// The prepared request is disposed once Send finishes, whether it succeeds or throws.
using (request) return await Send(request, limit.Token, cancel, own: false).ConfigureAwait(false);
}
private async Task<byte[]> Send(System.Net.Http.HttpRequestMessage request, CancellationToken limit, CancellationToken cancel, bool own)
{
try
{
using var response = await http.SendAsync(request, limit).ConfigureAwait(false);
// Any status other than 200, including other 2xx codes, fails. The own-key route classifies the
// code through ClaudeErrors.Classify, while the included route builds its error with
// AlletraAi.Error.
if (response.StatusCode != System.Net.HttpStatusCode.OK)
throw own ? new ClaudeFailure($"ElevenLabs couldn't create the narration ({(int)response.StatusCode}).",
ClaudeErrors.Classify((int)response.StatusCode, null, null), (int)response.StatusCode) : AlletraAi.Error((int)response.StatusCode, true);
var bytes = await response.Content.ReadAsByteArrayAsync(limit).ConfigureAwait(false);
// A 200 response whose bytes fail IsUsableMp3 still throws, with kind Other and code 0.
if (!Voiceover.IsUsableMp3(bytes)) throw new ClaudeFailure(own ? "ElevenLabs sent no usable audio." : "The narration response contained no usable audio.", ClaudeErrorKind.Other, 0);
return bytes;
}
catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
{ throw new ClaudeFailure(own ? "ElevenLabs didn't answer in time." : "Alletra's voice service didn't answer in time.", ClaudeErrorKind.Timeout, 0); }
catch (System.Net.Http.HttpRequestException e) { throw new ClaudeFailure("Couldn't reach the voice service: " + e.Message, ClaudeErrorKind.Network, 0, null, e); }
}
}
