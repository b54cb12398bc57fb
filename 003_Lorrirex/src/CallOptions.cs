/*
 * Immutable call settings whose defaults describe a one-to-one audio call over a mesh, with a data
 * channel and no video or screen sharing. Each static factory starts from these defaults and
 * overrides only the properties it lists, so every preset keeps DataChannel on and ScreenShare
 * off.
 */
namespace Lorrirex;

public sealed record CallOptions
{
    public bool Audio { get; init; } = true;

    public bool Video { get; init; }

    public bool ScreenShare { get; init; }

    public bool DataChannel { get; init; } = true;

    public CallTopology Topology { get; init; } = CallTopology.Mesh;

    /// <summary>
    /// The default of 2 fits a one-to-one call.
    /// </summary>
    public int MaxRecommendedParticipants { get; init; } = 2;

    public IReadOnlyList<RtcIceServer> IceServers { get; init; } = Array.Empty<RtcIceServer>();

    /// <summary>
    /// Keys use the ordinal comparer, so lookups are case-sensitive.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Audio = true repeats the default, so this preset matches new CallOptions().
    /// </summary>
    public static CallOptions AudioOnly() =>
        new()
        {
            Audio = true,
        };

    public static CallOptions AudioVideo() =>
        new()
        {
            Audio = true,
            Video = true,
        };

    /// <summary>
    /// The participant count is passed through without any range check.
    /// </summary>
    public static CallOptions GroupMeshAudioVideo(int maxRecommendedParticipants = 4) =>
        new()
        {
            Audio = true,
            Video = true,
            Topology = CallTopology.Mesh,
            MaxRecommendedParticipants = maxRecommendedParticipants,
        };

    /// <summary>
    /// The Sfu topology raises the recommended participant count to 100.
    /// </summary>
    public static CallOptions SfuAudioVideo() =>
        new()
        {
            Audio = true,
            Video = true,
            Topology = CallTopology.Sfu,
            MaxRecommendedParticipants = 100,
        };
}
