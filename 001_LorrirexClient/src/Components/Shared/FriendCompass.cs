/*
 * Renders a Blazor panel that points toward another member of a conversation who is sharing their
 * location. It uses this device's own GPS fix and compass heading. Location data comes from the
 * injected chat service. The service's StateChanged event, a one-second ticker, a ten-second
 * own-position poll and compass readings each request a re-render through InvokeAsync, because
 * those callbacks may arrive off the renderer's thread. Each render recomputes distance, bearing,
 * cone width and staleness from the current fix and the selected sharer, with nothing cached.
 * Timers, the event subscription and the compass handler are set up in OnInitializedAsync or when
 * permission is granted, and released in Dispose.
 */
using System.Globalization;
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices.Sensors;

namespace Lorrirex.Client.Components.Shared;

/// <summary>
/// "Find friends" — a radar you physically turn. The rose rotates against the phone's own
/// compass so whatever you hold up IS the point: lower the phone, lift it, spin on the
/// spot.
///
/// While your own fix is unknown there is nothing to point at, so a "getting your position" state shows instead.
/// </summary>
public class FriendCompass : ComponentBase, IDisposable
{
    /// <summary>
    /// Null until RefreshOwnFixAsync gets its first location. After that it is only replaced by a
    /// newer fix and never cleared, so a failed later poll keeps the last position. Accuracy is
    /// floored at 5 m and defaults to 50 m when the platform reports none.
    /// </summary>
    private (double Latitude, double Longitude, double AccuracyMeters)? _ownFix;

    /// <summary>
    /// Polls the own position every 10 s. It is created at most once, in OnInitializedAsync or in
    /// RequestPermissionAsync, and only after permission is granted.
    /// </summary>
    private System.Threading.Timer? _ownFixTimer;
    private System.Threading.Timer? _uiTicker;
    /// <summary>
    /// The user's chip choice. It is not cleared when that person stops sharing; Selected falls
    /// back to the first sharer until they reappear.
    /// </summary>
    private string? _selectedUserId;
    /// <summary>
    /// False until the first compass reading arrives. While it is false, both the rose and the
    /// pointer are drawn north-up and _headingContinuous is ignored.
    /// </summary>
    private bool _hasHeading;
    // The rose itself turns against the phone's compass heading, so the value driving the
    // rotation is unwrapped: applying each reading's raw 0-360 would make the image jump
    // backwards across the due-north boundary, turning the long way round.
    private double _rawHeading;
    /// <summary>
    /// A running sum of unwrapped steps, so it can leave the 0-360 range. For example, it reaches
    /// 370 after a full clockwise turn plus ten degrees. It is only ever used as a rotation angle,
    /// where that is harmless.
    /// </summary>
    private double _headingContinuous;
    /// <summary>
    /// True while a share request is awaited. Both share buttons render disabled during that time,
    /// so a second tap cannot start another request.
    /// </summary>
    private bool _isStartingShare;

    /// <summary>
    /// Must be supplied by the parent. Its Id scopes the live locations, the sharing check and any
    /// new share.
    /// </summary>
    [Parameter] public Conversation Conversation { get; set; } = default!;
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private LorrirexChatService Chat { get; set; } = null!;

    /// <summary>
    /// Starts true because the first render can happen while the permission check is still awaited.
    /// That render then shows a waiting state instead of the prompt, and OnInitializedAsync stores
    /// the real answer afterwards.
    /// </summary>
    private bool _locationPermitted = true;
    /// <summary>
    /// Set false when the platform reports no compass or starting it throws. The info panel then
    /// notes that north is up.
    /// </summary>
    private bool _compassAvailable = true;

    /// <summary>Everyone here who is currently sharing, fresh first.</summary>
    private IReadOnlyList<MemberLocation> Sharers => Chat.GetLiveLocations(Conversation.Id);

    private string? SelectedUserId => Selected?.UserId;

    /// <summary>The person the radar currently points at — the chosen one if still sharing, else the freshest.</summary>
    private MemberLocation? Selected
    {
        get
        {
            // Takes one snapshot so that the count check and the lookup see the same list. If
            // nothing was chosen, or the chosen user is gone, the ?? picks index 0, which the
            // Sharers summary calls the freshest.
            var sharers = Sharers;
            if (sharers.Count == 0)
            {
                return null;
            }

            return sharers.FirstOrDefault(member => string.Equals(member.UserId, _selectedUserId, StringComparison.Ordinal))
                ?? sharers[0];
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sharing counts as "here" only when the active share belongs to this conversation. While
        // sharing into another chat, this panel shows the share buttons instead.
        var isSharingHere = Chat.IsSharingLocation
            && string.Equals(Chat.LocationSharingConversationId, Conversation.Id, StringComparison.Ordinal);

        // Sequence numbers are fixed literals per source position so that Blazor's diff can match
        // elements across renders. Reusing the same number inside a loop is expected, but numbers
        // must not vary with conditions.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lorrirex-compass");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "lorrirex-compass-head");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "min-width:0;flex:1");
        builder.AddMarkupContent(6, "<div class=\"lorrirex-compass-name\">Find friends</div>\n            ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "lorrirex-compass-sub");
        builder.AddContent(9, Conversation.Title);
        builder.CloseElement();
        builder.CloseElement();
        if (isSharingHere)
        {
            builder.AddMarkupContent(10, "<span class=\"lorrirex-compass-live\" title=\"Others in this conversation can see your position.\"><span class=\"lorrirex-compass-live-dot\"></span> Sharing\n            </span>");
        }

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "lorrirex-icon-btn");
        builder.AddAttribute(13, "title", "Close");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddMarkupContent(15, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\"><path d=\"M18 6 6 18M6 6l12 12\"></path></svg>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n    ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "lorrirex-compass-stage");
        // The states are checked in order: missing permission wins, then no sharer, then no own
        // fix. The rose renders only when permission, a target and a fix are all present.
        if (!_locationPermitted)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "lorrirex-compass-empty");
            builder.AddMarkupContent(21, "<div class=\"lorrirex-compass-empty-title\">Location permission needed</div>\n                ");
            builder.AddMarkupContent(22, "<div class=\"lorrirex-compass-empty-line\">\n                    Lorrirex needs your position to point toward your friends. It is used only while\n                    this compass is open or you are sharing.\n                </div>\n                ");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "lorrirex-btn lorrirex-btn-accent");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestPermissionAsync));
            builder.AddContent(26, "Allow location");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Selected is not { } target)
        {
            builder.AddMarkupContent(27, "<div class=\"lorrirex-compass-empty\"><div class=\"lorrirex-compass-empty-title\">No one is sharing yet</div>\n                <div class=\"lorrirex-compass-empty-line\">\n                    When people in this conversation share their location, arrows to them appear\n                    here — even with no internet, over LAN or Bluetooth mesh.\n                </div></div>");
        }
        else if (_ownFix is not { } own)
        {
            builder.AddMarkupContent(28, "<div class=\"lorrirex-compass-empty\"><div class=\"lorrirex-compass-empty-title\">Getting your position…</div>\n                <div class=\"lorrirex-compass-empty-line\">Step outside or near a window for a faster GPS fix.</div></div>");
        }
        else
        {
            var distance = GeoMath.DistanceMeters(own.Latitude, own.Longitude, target.Latitude, target.Longitude);
            // Uncertainty adds both fixes' accuracy radii. A target is near when its distance is
            // at most the larger of 20 m and 60% of that sum. With 30 m plus 30 m the limit is 36
            // m, so a friend 30 m away is near and gets the pulsing avatar instead of an arrow.
            var uncertainty = own.AccuracyMeters + target.AccuracyMeters;
            var isNear = distance <= Math.Max(20d, uncertainty * 0.6);
            var bearing = GeoMath.InitialBearingDegrees(own.Latitude, own.Longitude, target.Latitude, target.Longitude);
            // Subtracting the heading makes the arrow relative to the top of the phone. With a
            // heading of 90 (facing east) and a bearing of 0, the arrow sits at -90, pointing
            // left. Without a heading, the arrow is drawn against a north-up rose.
            var pointerAngle = _hasHeading ? bearing - _headingContinuous : bearing;
            // The cone is the angle the combined uncertainty subtends at this distance:
            // 2·asin(uncertainty/distance), in degrees. 30 m of uncertainty at 100 m gives about
            // 35 degrees. Once uncertainty reaches the distance, the argument caps at 1 (180
            // degrees) and the clamp cuts that to 110. The 1 m floor avoids dividing by zero.
            var coneDegrees = Math.Clamp(2d * Math.Asin(Math.Min(1d, uncertainty / Math.Max(distance, 1d))) * 180d / Math.PI, 16d, 110d);
            // A fix more than two minutes old adds is-stale to the rose and marks the age text
            // bad.
            var age = DateTimeOffset.UtcNow - target.ReceivedAt;
            var isStale = age > TimeSpan.FromMinutes(2);

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "lorrirex-compass-rose " + (isStale ? "is-stale" : ""));
            builder.OpenElement(31, "svg");
            builder.AddAttribute(32, "viewBox", "0 0 300 300");
            builder.AddMarkupContent(33, "<circle cx=\"150\" cy=\"150\" r=\"140\" class=\"lorrirex-rose-ring\"></circle>\n                    <circle cx=\"150\" cy=\"150\" r=\"104\" class=\"lorrirex-rose-ring inner\"></circle>");
            // Draws twelve ticks, one every 30 degrees. Every third tick (0, 90, 180, 270) is
            // longer, ending at y 26 instead of 20.
            for (var tick = 0; tick < 12; tick++)
            {
                builder.OpenElement(34, "line");
                builder.AddAttribute(35, "x1", "150");
                builder.AddAttribute(36, "y1", "12");
                builder.AddAttribute(37, "x2", "150");
                builder.AddAttribute(38, "y2", tick % 3 == 0 ? 26 : 20);
                builder.AddAttribute(39, "class", "lorrirex-rose-tick");
                builder.AddAttribute(40, "transform", "rotate(" + tick * 30 + " 150 150)");
                builder.CloseElement();
            }

            builder.OpenElement(41, "g");
            builder.AddAttribute(42, "class", "lorrirex-rose-turn");
            // Rotating the cardinals by minus the magnetic heading keeps N aimed at magnetic north
            // as the phone turns.
            builder.AddAttribute(43, "style", "transform: rotate(" + Deg(_hasHeading ? -_headingContinuous : 0d) + "deg)");
            builder.AddMarkupContent(44, "<text x=\"150\" y=\"46\" class=\"lorrirex-rose-cardinal n\">N</text>\n                        ");
            builder.AddMarkupContent(45, "<text x=\"254\" y=\"156\" class=\"lorrirex-rose-cardinal\">E</text>\n                        ");
            builder.AddMarkupContent(46, "<text x=\"150\" y=\"264\" class=\"lorrirex-rose-cardinal\">S</text>\n                        ");
            builder.AddMarkupContent(47, "<text x=\"46\" y=\"156\" class=\"lorrirex-rose-cardinal\">W</text>");
            builder.CloseElement();

            // The arrow and cone are left out when near, because the direction then lies within
            // the combined error of the two fixes.
            if (!isNear)
            {
                builder.OpenElement(48, "g");
                builder.AddAttribute(49, "class", "lorrirex-rose-turn pointer");
                builder.AddAttribute(50, "style", "transform: rotate(" + Deg(pointerAngle) + "deg)");
                builder.OpenElement(51, "path");
                builder.AddAttribute(52, "d", ConePath(coneDegrees));
                builder.AddAttribute(53, "class", "lorrirex-rose-cone");
                builder.CloseElement();
                builder.AddMarkupContent(54, "\n                            <path d=\"M150,34 L167,84 L150,72 L133,84 Z\" class=\"lorrirex-rose-arrow\"></path>");
                builder.CloseElement();
            }

            builder.AddMarkupContent(55, "<circle cx=\"150\" cy=\"150\" r=\"7\" class=\"lorrirex-rose-self\"></circle>");
            builder.CloseElement();

            if (isNear)
            {
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "lorrirex-compass-near");
                builder.AddMarkupContent(58, "<div class=\"lorrirex-near-pulse\"></div>\n                        <div class=\"lorrirex-near-pulse d2\"></div>\n                        ");
                builder.OpenComponent<UserAvatar>(59);
                builder.AddComponentParameter(60, "UserId", target.UserId);
                builder.AddComponentParameter(61, "Name", NameOf(target.UserId));
                builder.AddComponentParameter(62, "Size", 56);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "lorrirex-compass-info");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "lorrirex-compass-target");
            builder.AddContent(67, NameOf(target.UserId));
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n                ");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "lorrirex-compass-distance");
            builder.AddContent(71, isNear ? "Very close" : FormatDistance(distance));
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n                ");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "lorrirex-compass-detail");
            if (isNear)
            {
                builder.OpenElement(75, "span");
                builder.AddContent(76, "within ~");
                // Near targets read "Very close", and this detail floors the figure at 10 m so it
                // never reads "within ~0 m".
                builder.AddContent(77, FormatDistance(Math.Max(10d, distance)));
                builder.AddMarkupContent(78, " — look around");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(79, "span");
                // Far targets show the compass point of the bearing plus the combined uncertainty,
                // such as "NE · ±40 m".
                builder.AddContent(80, Cardinal(bearing));
                builder.AddMarkupContent(81, " · ±");
                builder.AddContent(82, FormatDistance(uncertainty));
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(83, "\n                ");
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "lorrirex-compass-meta");
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", isStale ? "bad" : "ok");
            builder.AddContent(88, FormatStaleness(age));
            builder.CloseElement();
            if (Chat.IsUserDirectlyReachable(target.UserId))
            {
                builder.AddMarkupContent(89, "<span class=\"lorrirex-compass-direct\" title=\"This device sees them directly on the local network — the fix is fresh.\">Direct link</span>");
            }

            builder.CloseElement();
            if (!_compassAvailable)
            {
                builder.AddMarkupContent(90, "<div class=\"lorrirex-compass-detail\" style=\"margin-top:6px\">No compass sensor — north is up.</div>");
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // Chips appear only with two or more sharers; a single sharer is already the target.
        if (Sharers.Count > 1)
        {
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "lorrirex-compass-chips");
            foreach (var member in Sharers)
            {
                builder.OpenElement(93, "button");
                // SelectedUserId re-runs Selected, so the highlighted chip is the effective
                // target. That includes the fallback to the first sharer when nothing was chosen.
                builder.AddAttribute(94, "class", "lorrirex-compass-chip " + (string.Equals(member.UserId, SelectedUserId, StringComparison.Ordinal) ? "is-active" : ""));
                // Captures this iteration's member. With this component as receiver, Blazor
                // re-renders after the click, so the rose switches target at once.
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedUserId = member.UserId; }));
                builder.OpenComponent<UserAvatar>(96);
                builder.AddComponentParameter(97, "UserId", member.UserId);
                builder.AddComponentParameter(98, "Name", NameOf(member.UserId));
                builder.AddComponentParameter(99, "Size", 26);
                builder.CloseComponent();
                builder.AddMarkupContent(100, "\n                    ");
                builder.OpenElement(101, "span");
                builder.AddContent(102, NameOf(member.UserId));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "lorrirex-compass-foot");
        if (isSharingHere)
        {
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "lorrirex-compass-share-row");
            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "lorrirex-compass-until");
            builder.AddContent(109, "Sharing until ");
            // Shows the end time in the device's local time as 24-hour hours and minutes.
            builder.AddContent(110, Chat.LocationSharingUntil.ToLocalTime().ToString("HH:mm"));
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n                ");
            builder.OpenElement(112, "button");
            builder.AddAttribute(113, "class", "lorrirex-btn lorrirex-btn-outline");
            builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Chat.StopLocationSharing));
            builder.AddContent(115, "Stop sharing");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "lorrirex-compass-share-row");
            builder.OpenElement(118, "button");
            builder.AddAttribute(119, "class", "lorrirex-btn lorrirex-btn-accent");
            builder.AddAttribute(120, "disabled", _isStartingShare);
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShareAsync(TimeSpan.FromHours(1))));
            builder.AddMarkupContent(122, "Share my location · 1 h");
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                ");
            builder.OpenElement(124, "button");
            builder.AddAttribute(125, "class", "lorrirex-btn lorrirex-btn-ghost");
            builder.AddAttribute(126, "disabled", _isStartingShare);
            builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShareAsync(TimeSpan.FromHours(6))));
            builder.AddContent(128, "6 h");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(129, "<div class=\"lorrirex-compass-note\">\n            Shared only with this conversation, only while sharing is on. It stops automatically.\n        </div>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The subscription and the compass start before the permission await, so updates and
        // headings are handled even while the prompt is open. Dispose undoes each of them.
        Chat.StateChanged += OnChatStateChanged;
        StartCompassSensor();

        // Staleness is age-derived, so the directions age on their own while you stand
        // still; nothing else redraws then.
        _uiTicker = new System.Threading.Timer(_ => InvokeAsync(StateHasChanged), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        // Own-position polling starts only once permission is granted. If permission is denied,
        // the prompt's button retries through RequestPermissionAsync.
        _locationPermitted = await Chat.EnsureLocationPermissionAsync();
        if (_locationPermitted)
        {
            // Fires immediately and then every 10 s. The discard lets the async refresh run
            // without blocking the timer thread, and its failures are swallowed inside
            // RefreshOwnFixAsync.
            _ownFixTimer = new System.Threading.Timer(_ => _ = RefreshOwnFixAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
        }
    }

    /// <summary>The user answered the in-app permission prompt — start using their position now.</summary>
    private async Task RequestPermissionAsync()
    {
        _locationPermitted = await Chat.EnsureLocationPermissionAsync();
        // The null check stops a repeat tap from creating a second timer. A second timer would
        // overwrite the field and leave the first one polling, never disposed.
        if (_locationPermitted && _ownFixTimer == null)
        {
            _ownFixTimer = new System.Threading.Timer(_ => _ = RefreshOwnFixAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
        }

        await InvokeAsync(StateHasChanged);
    }

    private void StartCompassSensor()
    {
        try
        {
            if (!Compass.Default.IsSupported)
            {
                _compassAvailable = false;
                return;
            }

            Compass.Default.ReadingChanged += OnCompassReading;
            // SensorSpeed.UI requests readings at a rate suited to screen updates, and true
            // enables the platform's low-pass filtering of the heading.
            Compass.Default.Start(SensorSpeed.UI, true);
        }
        catch (Exception)
        {
            // Any start failure is treated like a missing sensor. _hasHeading stays false, so the
            // display remains north-up.
            _compassAvailable = false;
        }
    }

    private void OnCompassReading(object? sender, CompassChangedEventArgs args)
    {
        var raw = args.Reading.HeadingMagneticNorth;
        // The first reading seeds both the raw and unwrapped values directly, since there is no
        // previous reading to step from.
        if (!_hasHeading)
        {
            _hasHeading = true;
            _rawHeading = raw;
            _headingContinuous = raw;
            _ = InvokeAsync(StateHasChanged);
            return;
        }

        // Unwrap to the nearest turn: a step of +359 degrees from 350 is really -11.
        var step = (raw - _rawHeading + 540d) % 360d - 180d;
        // Readings within 1.5 degrees are dropped without updating _rawHeading. A slow drift
        // therefore still adds up and is applied once it reaches the threshold.
        if (Math.Abs(step) < 1.5)
        {
            return; // sensor noise on a steady hand — don't re-render for it
        }

        _rawHeading = raw;
        _headingContinuous += step;
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task RefreshOwnFixAsync()
    {
        try
        {
            // Requests the best accuracy with an 8 s timeout, shorter than the 10 s polling
            // period. A null result leaves the previous fix in place.
            var location = await Geolocation.Default.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(8)));
            if (location is not null)
            {
                // Missing accuracy becomes 50 m and anything under 5 m is raised to 5 m. That way
                // the near test and the cone never work from a zero radius.
                _ownFix = (location.Latitude, location.Longitude, Math.Max(5, location.Accuracy ?? 50));
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception)
        {
            // No fix right now — the widget shows the "getting your position" state instead of spinning.
        }
    }

    private async Task ShareAsync(TimeSpan duration)
    {
        _isStartingShare = true;
        try
        {
            await Chat.StartLocationSharingAsync(Conversation.Id, duration: duration);
        }
        finally
        {
            // Reset in finally so a failed start re-enables the buttons; the exception still
            // propagates to the click handler.
            _isStartingShare = false;
        }
    }

    /// <summary>
    /// Falls back to the raw user id when no user matches. This is a linear scan of Chat.Users and
    /// runs several times per render.
    /// </summary>
    private string NameOf(string userId) =>
        Chat.Users.FirstOrDefault(user => string.Equals(user.Id, userId, StringComparison.Ordinal))?.DisplayName ?? userId;

    /// <summary>Formats an angle in degrees for CSS/SVG, always with a dot as decimal separator.</summary>
    private static string Deg(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>SVG path for the ringed area — a cone from the rose centre to the bearing, with arc ends.</summary>
    private static string ConePath(double coneDegrees)
    {
        // Drawn around the top (north): the sector runs from -half to +half of coneDegrees.
        var half = Math.Clamp(coneDegrees, 8, 160) / 2 * Math.PI / 180;
        // With coneDegrees 60, half is 30 degrees. The ends land at x 86 and 214 and y about 39.1,
        // giving M150,150 L86,39.1 A128,128 0 0 1 214,39.1 Z. Sweep flag 1 draws the arc clockwise
        // across the top. The 8-160 clamp is wider than the 16-110 range the caller already
        // applies.
        const double Centre = 150, Radius = 128;
        var fromX = Centre - Radius * Math.Sin(half);
        var toX = Centre + Radius * Math.Sin(half);
        var toY = Centre - Radius * Math.Cos(half);
        // The invariant culture keeps dots as decimal separators in the path data whatever the
        // device locale.
        return string.Create(CultureInfo.InvariantCulture, $"M{Centre},{Centre} L{fromX:0.#},{toY:0.#} A{Radius},{Radius} 0 0 1 {toX:0.#},{toY:0.#} Z");
    }

    /// <summary>
    /// Below 1000 m it shows whole metres. From 1000 m up it shows kilometres with one decimal in
    /// the current culture, so 1500 becomes "1.5 km" or "1,5 km" depending on locale.
    /// </summary>
    private static string FormatDistance(double meters) => meters < 1000
        ? $"{Math.Round(meters)} m"
        : $"{(meters / 1000).ToString("0.0", CultureInfo.CurrentCulture)} km";

    /// <summary>
    /// Under 15 s reads "live", under 90 s shows whole seconds, and after that whole minutes. 100 s
    /// has TotalMinutes 1.67, shown as "updated 2 min ago".
    /// </summary>
    private static string FormatStaleness(TimeSpan age) => age.TotalSeconds < 15
        ? "live"
        : age.TotalSeconds < 90
            ? $"updated {Math.Round(age.TotalSeconds)} s ago"
            : $"updated {Math.Round(age.TotalMinutes)} min ago";

    /// <summary>Cardinal/ordinal label for a bearing, for the spoken description under the rose.</summary>
    private static string Cardinal(double bearing)
    {
        string[] labels = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
        // Each label covers 45 degrees centred on its direction. A normalized 350 gives 7.78,
        // which rounds to 8, and % 8 wraps it back to N. Math.Round's default to-even rounding
        // also sends an exact 22.5 (0.5) to N.
        var index = (int)Math.Round(GeoMath.NormalizeDegrees(bearing) / 45d) % 8;
        return labels[index];
    }

    /// <summary>
    /// The service's event may fire off the renderer's thread, so the render request goes through
    /// InvokeAsync and the returned task is discarded.
    /// </summary>
    private void OnChatStateChanged() => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // The handler references this component, so a leftover subscription would keep the
        // component reachable from the service and still requesting renders after disposal.
        Chat.StateChanged -= OnChatStateChanged;
        _ownFixTimer?.Dispose();
        _uiTicker?.Dispose();
        // Compass teardown errors are swallowed so that disposal always finishes. The sensor is
        // stopped only if it is still monitoring.
        try
        {
            Compass.Default.ReadingChanged -= OnCompassReading;
            if (Compass.Default.IsMonitoring)
            {
                Compass.Default.Stop();
            }
        }
        catch (Exception)
        {
        }
    }
}
