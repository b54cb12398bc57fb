namespace Lorrirex.Client.Components.Admin;

/// <summary>One tile on the admin console's landing grid, and one section of the nav.
/// <see cref="IconPath"/> is a raw path <c>d</c> attribute for a 24x24 SVG.</summary>
public sealed record AdminSection(string Id, string Title, string IconPath, Type Component, int Order);

/// <summary>
/// All is sorted by Order once, when the class initializes. So the literal's order does not matter,
/// and All[0] is the section with the lowest Order. Find compares ids case-insensitively. A null id
/// matches nothing and falls back to All[0]. With duplicate ids, the lower Order wins.
/// </summary>
public static class AdminSections
{
    /// <summary>Every section, sorted by <see cref="AdminSection.Order"/>.</summary>
    public static IReadOnlyList<AdminSection> All { get; } = new[]
    {
        new AdminSection(
            "overview",
            "Overview",
            "M3 13h8V3H3zM13 21h8V11h-8zM3 21h8v-6H3zM13 3v6h8V3z",
            typeof(OverviewSection),
            Order: 0),
        new AdminSection(
            "people",
            "People",
            "M16 21v-2a4 4 0 0 0-4-4H6a4 4 0 0 0-4 4v2M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8M22 21v-2a4 4 0 0 0-3-3.87M16 3.13a4 4 0 0 1 0 7.75",
            typeof(PeopleSection),
            Order: 10),
        new AdminSection(
            "audit",
            "Audit log",
            "M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8zM14 2v6h6M16 13H8M16 17H8M10 9H8",
            typeof(AuditSection),
            Order: 20),
        new AdminSection(
            "settings",
            "Settings",
            "M12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6M4 21v-7M4 10V3M12 21v-9M12 8V3M20 21v-5M20 12V3M1 14h6M9 8h6M17 16h6",
            typeof(SettingsSection),
            Order: 30),
    }.OrderBy(section => section.Order).ToArray();

    /// <summary>Looks up a section by its <c>?section=</c> query value, falling back to the
    /// first registered section for a missing or unknown id.</summary>
    public static AdminSection Find(string? id)
        => All.FirstOrDefault(section => string.Equals(section.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? All[0];
}
