/*
 * Samples standable floor points in a disc around the local player and draws one colored marker
 * per point for the selected view, plus a panel showing the player's own live status. Update
 * handles the toggle and view keys. It rebuilds the grid when the player moves more than 2 m
 * horizontally or 1.5 m vertically from the grid origin. It then re-evaluates a fixed number of
 * samples per frame in round-robin order, so a full refresh spans several frames. OnGUI only draws
 * stored results; samples not yet evaluated stay invisible. Both the base and the heat query share
 * one collider buffer.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TorsaNo.Features;

/// <summary>
/// One key overlays a grid of floor points around the player showing one status per view:
/// shelter (cover), fire/warmth, resting (fire+shelter), comfort level, base area, or the combined
/// fire+shelter+base "Home" check that plays the safe-in-home music. Left/right cycle through the
/// views. The shelter check is the same roof + cover raycast the survival SEs evaluate; warmth uses
/// the campfire's heat trigger volume.
/// </summary>
internal static class StatusAreaView
{
    private const string Section = "Status Area View";
    private static bool _on;
    private static Mode _mode = Mode.Shelter;
    private static int _cursor;
    private static readonly List<Sample> Samples = new();
    /// <summary>
    /// A float.MaxValue x acts as a sentinel: the distance from any real position exceeds 2 m,
    /// forcing a rebuild.
    /// </summary>
    private static Vector3 _gridOrigin = new(float.MaxValue, 0f, 0f);
    /// <summary>
    /// Shared by BaseValue and InHeat. Hits beyond 64 are dropped by the NonAlloc queries.
    /// </summary>
    private static readonly Collider[] Overlap = new Collider[64];
    private static int _floorMask;
    /// <summary>
    /// Same as the floor mask without terrain, so the headspace test ignores terrain.
    /// </summary>
    private static int _blockMask;
    private static int _heatMask;
    private static GUIStyle _numStyle;

    private static readonly Color Good = new(0.25f, 0.9f, 0.3f);
    private static readonly Color Warn = new(1f, 0.8f, 0.15f);
    private static readonly Color Bad = new(0.95f, 0.2f, 0.15f);
    private static readonly Color Fire = new(1f, 0.55f, 0.1f);
    private static readonly Color Neutral = new(0.8f, 0.8f, 0.85f);

    private enum Mode { Shelter, Fire, Resting, Comfort, Base, Home }
    /// <summary>
    /// Must equal the number of Mode values; it drives view wrapping, the panel width loop and the
    /// "n/6" hint.
    /// </summary>
    private const int ModeCount = 6;

    public static ConfigEntry<KeyCode> ToggleKey, PrevViewKey, NextViewKey;
    public static ConfigEntry<float> Radius, Spacing, DotSize;
    public static ConfigEntry<int> SamplesPerFrame;

    public static void Init()
    {
        ToggleKey = ConfigHelper.BindLocal(Section, "ToggleKey", KeyCode.Y,
            "Turn the status view on/off (it reopens on the last used view).");
        PrevViewKey = ConfigHelper.BindLocal(Section, "PrevViewKey", KeyCode.LeftArrow,
            "While the view is on: previous view (Shelter, Fire, Resting, Comfort, Base, Home). Ignored while LeftShift is held (rotation steps).");
        NextViewKey = ConfigHelper.BindLocal(Section, "NextViewKey", KeyCode.RightArrow,
            "While the view is on: next view. Ignored while LeftShift is held (rotation steps).");
        Radius = ConfigHelper.BindLocal(Section, "Radius", 12f, "Radius in meters around you that is sampled.",
            new AcceptableValueRange<float>(4f, 30f));
        Spacing = ConfigHelper.BindLocal(Section, "Spacing", 1f, "Distance between sample points in meters (smaller = finer, slower).",
            new AcceptableValueRange<float>(0.5f, 3f));
        SamplesPerFrame = ConfigHelper.BindLocal(Section, "SamplesPerFrame", 25,
            "How many points are re-evaluated per frame (each shelter check is 17 raycasts).",
            new AcceptableValueRange<int>(5, 200));
        DotSize = ConfigHelper.BindLocal(Section, "DotSize", 7f, "Size of the markers in pixels.",
            new AcceptableValueRange<float>(3f, 20f));
        Radius.SettingChanged += (_, _) => Invalidate();
        Spacing.SettingChanged += (_, _) => Invalidate();
    }

    private static string KeyName(KeyCode k) => k switch { KeyCode.LeftArrow => "←", KeyCode.RightArrow => "→", _ => k.ToString() };
    private static string ModeName(Mode m) => m == Mode.Home ? "Home (music)" : m.ToString();

    /// <summary>
    /// Forces BuildGrid on the next Update, also after Radius or Spacing change.
    /// </summary>
    private static void Invalidate() => _gridOrigin = new Vector3(float.MaxValue, 0f, 0f);

    public static void Update()
    {
        Player? player = Player.m_localPlayer;
        if (player == null)
        {
            // With no local player the view switches off, and a key press is needed to reopen it.
            _on = false;
            return;
        }
        if (player.TakeInput())
        {
            if (ToggleKey.Value != KeyCode.None && Input.GetKeyDown(ToggleKey.Value))
            {
                _on = !_on;
                player.Message(MessageHud.MessageType.TopLeft, _on ? "Status view: " + ModeName(_mode) : "Status view: OFF");
                // Turning the view on rebuilds the grid around the current position.
                Invalidate();
            }
            // shift+arrow is building rotation and must not switch the view.
            else if (_on && !Input.GetKey(KeyCode.LeftShift))
            {
                // If both keys go down in one frame, the previous-view key wins.
                int dir = PrevViewKey.Value != KeyCode.None && Input.GetKeyDown(PrevViewKey.Value) ? -1
                    : NextViewKey.Value != KeyCode.None && Input.GetKeyDown(NextViewKey.Value) ? 1 : 0;
                if (dir != 0)
                {
                    // Adding ModeCount keeps the value non-negative: Shelter (0) − 1 + 6 = 5, and
                    // 5 % 6 = 5, which is Home.
                    _mode = (Mode)(((int)_mode + dir + ModeCount) % ModeCount);
                    player.Message(MessageHud.MessageType.TopLeft, "Status view: " + ModeName(_mode));
                }
            }
        }

        if (!_on)
            return;

        // Layer masks are resolved on first use while the view is on, then reused.
        if (_floorMask == 0)
        {
            _floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            _heatMask = LayerMask.GetMask("character_trigger");
        }

        Vector3 pos = player.transform.position;
        var moved = new Vector3(pos.x - _gridOrigin.x, 0f, pos.z - _gridOrigin.z);
        if (moved.magnitude > 2f || Mathf.Abs(pos.y - _gridOrigin.y) > 1.5f)
            BuildGrid(player);

        // Cover is tested at the player's center height above each sample, as if the player stood
        // there.
        Vector3 centerOffset = player.GetCenterPoint() - pos;
        CapsuleCollider capsule = player.m_collider;
        // The Count check prevents a modulo by zero on an empty grid. Each step advances the
        // cursor before reading, so evaluation resumes where the last frame stopped.
        for (int i = 0; i < SamplesPerFrame.Value && Samples.Count > 0; i++)
        {
            _cursor = (_cursor + 1) % Samples.Count;
            Sample s = Samples[_cursor];
            if (!s.Valid)
                continue;
            // Sample is a struct: it is evaluated on a copy and written back to the list.
            Evaluate(ref s, centerOffset, capsule, player.transform.lossyScale.y);
            Samples[_cursor] = s;
        }
    }

    private static void BuildGrid(Player p)
    {
        Samples.Clear();
        _cursor = 0;
        Vector3 pos = p.transform.position;
        _gridOrigin = pos;

        float radius = Radius.Value;
        float spacing = Spacing.Value;
        // Start points snap to multiples of spacing so points stay at the same world positions
        // across rebuilds. For example, x 103.4, radius 12 and spacing 1 give floor(91.4) = 91.
        float x0 = Mathf.Floor((pos.x - radius) / spacing) * spacing;
        float z0 = Mathf.Floor((pos.z - radius) / spacing) * spacing;
        for (float x = x0; x <= pos.x + radius; x += spacing)
        {
            for (float z = z0; z <= pos.z + radius; z += spacing)
            {
                var dx = x - pos.x;
                var dz = z - pos.z;
                // Keeps only points inside the circle, not the square's corners.
                if (dx * dx + dz * dz > radius * radius)
                    continue;
                // The ray starts 2.2 m above the player's height and reaches 4.7 m, so floors from
                // 2.2 m above to 2.5 m below the player count.
                if (!Physics.Raycast(new Vector3(x, pos.y + 2.2f, z), Vector3.down, out RaycastHit hit, 4.7f, _floorMask))
                    continue;
                // Lifted slightly so later checks start just above the hit surface.
                var feet = hit.point + Vector3.up * 0.02f;
                // empty headspace = somewhere you can stand (cliff faces and walls rejected)
                if (Physics.CheckCapsule(feet + Vector3.up * 0.5f, feet + Vector3.up * 1.4f, 0.25f, _blockMask,
                        QueryTriggerInteraction.Ignore))
                    continue;
                Samples.Add(new Sample { Feet = feet, Valid = true });
            }
        }
    }

    private static void Evaluate(ref Sample s, Vector3 centerOffset, CapsuleCollider capsule, float scale)
    {
        // Shelter needs both at least 80% cover and a roof. Cover alone is kept for the "almost"
        // color.
        Cover.GetCoverForPoint(s.Feet + centerOffset, out s.Cover, out bool roof);
        s.Shelter = s.Cover >= 0.8f && roof;
        s.Fire = InHeat(s.Feet, capsule, scale);
        // Comfort is computed using this sample's own shelter result.
        s.Comfort = SE_Rested.CalculateComfortLevel(s.Shelter, s.Feet);
        s.Base = BaseValue(s.Feet);
        s.Evaluated = true;
    }

    private static int BaseValue(Vector3 feet)
    {
        int value = 0;
        // Counts every PlayerBase effect area whose trigger collider is within 20 m of the feet.
        // Overlapping areas each add one.
        int hits = Physics.OverlapSphereNonAlloc(feet, 20f, Overlap, _heatMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hits; i++)
        {
            EffectArea? ea = Overlap[i].GetComponent<EffectArea>();
            if (ea != null && (ea.m_type & EffectArea.Type.PlayerBase) != 0)
                ++value;
        }
        return value;
    }

    private static bool InHeat(Vector3 feet, CapsuleCollider capsule, float scale)
    {
        // Fallback sizes apply when the player has no collider.
        float radius = capsule != null ? capsule.radius * scale : 0.4f;
        float height = capsule != null ? capsule.height * scale : 1.8f;
        Vector3 p0 = feet + Vector3.up * radius;
        // Max keeps the top point from falling below the bottom one when the height is under twice
        // the radius.
        Vector3 p1 = feet + Vector3.up * Mathf.Max(radius, height - radius);
        int hits = Physics.OverlapCapsuleNonAlloc(p0, p1, radius, Overlap, _heatMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hits; i++)
        {
            EffectArea? ea = Overlap[i].GetComponent<EffectArea>();
            if (ea != null && (ea.m_type & EffectArea.Type.Heat) != 0)
                return true;
        }
        return false;
    }

    public static void OnGUI()
    {
        // Drawing happens only on Repaint so each marker is drawn once per frame.
        if (!_on || Event.current.type != EventType.Repaint)
            return;
        Player? player = Player.m_localPlayer;
        // The overlay is hidden while the player does not take input.
        if (player == null || !player.TakeInput())
            return;
        Camera? cam = Utils.GetMainCamera();
        if (cam == null)
            return;

        _numStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };

        Color old = GUI.color;
        // Starts at 1 so a grid whose comfort never exceeds 1 colors every point Bad instead of
        // dividing by zero.
        int highest = 1;
        foreach (Sample s in Samples)
            if (s.Evaluated && s.Comfort > highest)
                highest = s.Comfort;

        float size = DotSize.Value;
        foreach (Sample s in Samples)
        {
            if (!s.Valid || !s.Evaluated)
                continue;
            Vector3 sp = cam.WorldToScreenPoint(s.Feet);
            // Points behind the camera are skipped.
            if (sp.z <= 0f)
                continue;
            float px = sp.x;
            // Screen y grows upward, while GUI y grows downward.
            float py = Screen.height - sp.y;

            // Comfort uses a gradient: with highest 5, comfort 3 gives (3 − 1) / (5 − 1) = 0.5,
            // halfway from Bad to Good.
            Color c = _mode switch
            {
                Mode.Shelter   => s.Shelter ? Good : s.Cover >= 0.6f ? Warn : Bad,
                Mode.Fire      => s.Fire ? Fire : Neutral,
                Mode.Resting   => s.Fire && s.Shelter ? Good : s.Fire || s.Shelter ? Warn : Bad,
                Mode.Base      => s.Base >= 1 ? Good : Bad,
                Mode.Home      => ((s.Fire ? 1 : 0) + (s.Shelter ? 1 : 0) + (s.Base >= 1 ? 1 : 0)) switch { 3 => Good, 2 => Warn, _ => Bad },
                _              => Color.Lerp(Bad, Good, highest <= 1 ? 0f : (s.Comfort - 1f) / (highest - 1f)),
            };
            // A black square 1 px larger is drawn first as an outline.
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(px - size / 2f - 1f, py - size / 2f - 1f, size + 2f, size + 2f), Texture2D.whiteTexture);
            GUI.color = c;
            GUI.DrawTexture(new Rect(px - size / 2f, py - size / 2f, size, size), Texture2D.whiteTexture);
            // Numbers are drawn above the marker only in views with a count.
            if (_mode is Mode.Comfort or Mode.Base)
            {
                GUI.color = Color.white;
                GUI.Label(new Rect(px - 12f, py - size - 14f, 24f, 14f), (_mode == Mode.Comfort ? s.Comfort : s.Base).ToString(), _numStyle);
            }
        }

        DrawPanel(player);
        // Restores the color so later GUI drawing is unaffected.
        GUI.color = old;
    }

    /// <summary>
    /// The order must match the values array in DrawPanel, which is indexed in step.
    /// </summary>
    private static readonly string[] Columns =
        { "Fire", "Shelter", "Cover", "Roof", "Comfort", "Base", "Home music" };

    private static string Title(Mode m) => m switch
    {
        Mode.Shelter => "<b>Shelter</b>   <color=#40e650>sheltered</color> · <color=#ffcc26>almost (cover 60-79% or no roof)</color> · <color=#f23326>exposed</color>",
        Mode.Fire    => "<b>Fire</b>   <color=#ff8c1a>warmth from fire</color> · <color=#ccccd9>no fire</color>",
        Mode.Resting => "<b>Resting</b> (standing)   <color=#40e650>fire + shelter</color> · <color=#ffcc26>only one</color> · <color=#f23326>none</color>",
        Mode.Base    => "<b>Base</b> (base areas within 20 m)   <color=#40e650>in base</color> · <color=#f23326>outside</color>",
        Mode.Home    => "<b>Home (music)</b> fire + shelter + base   <color=#40e650>all three</color> · <color=#ffcc26>two</color> · <color=#f23326>one or none</color>",
        _            => "<b>Comfort</b> level if you stand here (number), green = highest nearby",
    };

    private static string YesNo(bool v, string yesColor = "#40e650", string noColor = "#f23326") =>
        v ? $"<color={yesColor}>yes</color>" : $"<color={noColor}>no</color>";

    private const float ColWidth = 110f;
    private const float Pad = 10f;
    /// <summary>
    /// Styles are created lazily because GUI.skin is only usable inside OnGUI.
    /// </summary>
    private static GUIStyle _titleStyle, _headStyle, _cellStyle, _hintStyle;
    private static float _panelWidth;

    private static void DrawPanel(Player p)
    {
        _titleStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter, richText = true, wordWrap = false };
        // Text colors are reassigned on every call, while the styles themselves are built once.
        _titleStyle.normal.textColor = Color.white;
        _headStyle ??= new GUIStyle(_titleStyle) { fontSize = 14, fontStyle = FontStyle.Bold };
        _headStyle.normal.textColor = new Color(0.75f, 0.75f, 0.8f);
        _cellStyle ??= new GUIStyle(_titleStyle) { fontSize = 17 };
        _hintStyle ??= new GUIStyle(_titleStyle) { fontSize = 13 };
        _hintStyle.normal.textColor = new Color(0.7f, 0.7f, 0.75f);
        // Computed once: the wider of the table (7 × 110 = 770) or the widest title, plus padding.
        if (_panelWidth == 0f)
        {
            float largest = Columns.Length * ColWidth;
            for (int i = 0; i < ModeCount; i++)
                largest = Mathf.Max(largest, _titleStyle.CalcSize(new GUIContent(Title((Mode)i))).x);
            _panelWidth = largest + Pad * 2f;
        }

        float titleH = _titleStyle.lineHeight + 8f;
        float rowH = _headStyle.lineHeight + 4f;
        float cellH = _cellStyle.lineHeight + 6f;
        float hintH = _hintStyle.lineHeight + 6f;
        // The height stacks padding, title, header, values and hint. The panel is centered
        // horizontally, 60 px from the top.
        var panel = new Rect(Screen.width / 2f - _panelWidth / 2f, 60f, _panelWidth, Pad + titleH + rowH + cellH + hintH + 5f);
        GUI.color = new Color(0f, 0f, 0f, 0.85f);
        GUI.DrawTexture(panel, Texture2D.whiteTexture);
        GUI.color = Color.white;

        float x = panel.x + Pad;
        float y = panel.y + Pad;
        float inner = panel.width - Pad * 2f;
        GUI.Label(new Rect(x, y, inner, titleH), Title(_mode), _titleStyle);
        y += titleH;

        // Panel values come from the player's live status, not from the sampled grid.
        bool fire = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire);
        int cover = Mathf.RoundToInt(p.m_coverPercentage * 100f);
        int baseValue = p.GetBaseValue();
        // Thresholds match the shelter view's colors: 80% and up is green, 60–79% is yellow.
        string coverColor = cover >= 80 ? "#40e650" : cover >= 60 ? "#ffcc26" : "#f23326";
        string[] values =
        {
            YesNo(fire, "#ff8c1a", "#ccccd9"),
            YesNo(p.InShelter()),
            $"<color={coverColor}>{cover}%</color>",
            YesNo(p.m_underRoof),
            p.GetComfortLevel().ToString(),
            baseValue >= 1 ? $"<color=#40e650>{baseValue}</color>" : "<color=#f23326>0</color>",
            YesNo(p.IsSafeInHome()),
        };
        // Centers the table inside the panel when a title is wider than the columns.
        float tableX = x + (inner - Columns.Length * ColWidth) / 2f;
        for (int i = 0; i < Columns.Length; i++)
        {
            float cx = tableX + i * ColWidth;
            GUI.Label(new Rect(cx, y, ColWidth, rowH), Columns[i], _headStyle);
            GUI.Label(new Rect(cx, y + rowH, ColWidth, cellH), values[i], _cellStyle);
        }
        y += rowH + cellH;

        // The view index is shown 1-based, e.g. Fire is "2/6".
        GUI.Label(new Rect(x, y, inner, hintH),
            $"{KeyName(PrevViewKey.Value)} / {KeyName(NextViewKey.Value)}: switch view ({(int)_mode + 1}/{ModeCount})   ·   {KeyName(ToggleKey.Value)}: close",
            _hintStyle);
    }

    /// <summary>
    /// Valid and Evaluated gate drawing: a point is shown only after Evaluate has run on it since
    /// the last rebuild.
    /// </summary>
    private struct Sample
    {
        public Vector3 Feet;
        public bool Valid;
        public bool Evaluated;
        public bool Shelter;
        public bool Fire;
        public float Cover;
        public int Comfort;
        public int Base;
    }
}
