/*
 * Defines records for registration state and a partial global settings update, plus options
 * holding the server base address; every patch member defaults to null, so callers name only what
 * they set.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Lorrirex;

public sealed record LorrirexAdminRegistration(
    bool Open,
    bool? OpenPinned,
    RegistrationStatus Status,
    int? PinnedMaxAccounts,
    int? PinnedMaxPerDay);

public sealed record LorrirexGlobalSettingsPatch(
    CreationPolicy? ChannelCreation = null,
    CreationPolicy? GroupCreation = null,
    bool? AllowSelfRegistration = null,
    int? MaxAccounts = null,
    int? MaxRegistrationsPerDay = null);

public sealed class LorrirexServerApiOptions
{
    /// <summary>
    /// Marked required, so any object initializer that omits it fails to compile.
    /// </summary>
    public required Uri BaseAddress { get; init; }
}
