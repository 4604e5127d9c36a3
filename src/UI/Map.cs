/*
 * Shows the town as a map screen with a side panel of places. MapPlace holds each place's fixed
 * data and works out from an hour whether it is open. MapView renders the world once from an
 * overhead camera into a texture. On each GUI pass, Draw lays that texture on the left and turns
 * every place's (x, z) position into a screen point with ToMap. It then draws coloured markers and
 * places labels so they avoid everything already drawn, using one shared list of taken rectangles,
 * and finishes with the player and the panel. The panel switches between the grouped list and one
 * place's details through _selected, which list buttons set and Back or Prepare clear.
 */
using System.Collections.Generic;
using Ancient.Core;
using Ancient.World;
using UnityEngine;

namespace Ancient.UI
{
    /// <summary>A place on the town survey: where it is, when it opens and what you can do there.</summary>
    public class MapPlace
    {
        public string Name;
        public string Chinese;
        public string Category;
        public Vector2 At;
        public string What;
        /// <summary>
        /// Key looked up with Game.Estate.Prop when the place is shown; only the shophouses and the
        /// building lot set it.
        /// </summary>
        public string PropertyId;
        /// <summary>
        /// Asked each time the panel draws; a false result counts the place as closed and gives the
        /// "isn't moored" status line.
        /// </summary>
        public System.Func<GameManager, bool> Here;   // null: always there
        /// <summary>
        /// Whole hours 0-23; Close is exclusive. While Open is negative, Close is never read.
        /// </summary>
        public int Open = -1;                          // -1: always open
        public int Close = -1;

        public bool IsOpen(int hour)
        {
            if (Open < 0) return true;
            // Example: the night market has Open 18 and Close 2, so it is open at 23 and at 1 but
            // not at 2. Equal hours fall here too: Open 5 and Close 5 make every hour pass, so the
            // place is open round the clock.
            if (Open >= Close) return hour >= Open || hour < Close;   // through midnight
            // Example: the docks have Open 6 and Close 18, so they are open at 17 and closed at
            // 18.
            return hour >= Open && hour < Close;
        }

        /// <summary>
        /// Example: Open 6 and Close 18 give "06:00–18:00".
        /// </summary>
        public string Hours => Open >= 0 ? string.Format("{0:00}:00–{1:00}:00", Open, Close) : "always open";
    }

    /// <summary>
    /// The town as the player sees it: an old survey drawn in code, with a panel
    /// listing the places, their hours and what you can do there.
    /// </summary>
    public partial class MapView : MonoBehaviour
    {
        /// <summary>
        /// Supplies the clock, the player transform, locations, law, estate and the other systems
        /// the panel reads; it must be set before Draw runs.
        /// </summary>
        public GameManager Game;

        /// <summary>The whole settled grid, in town metres: ~x -88..88, z -96..66.</summary>
        public static readonly Rect Bounds = new Rect(-88f, -96f, 176f, 162f);

        /// <summary>
        /// Made on the first Render and reused after that; it is never released here.
        /// </summary>
        private RenderTexture _rt;
        /// <summary>
        /// Null means the panel shows the list; otherwise it shows this place's details.
        /// </summary>
        private MapPlace _selected;

        /// <summary>The page to blit, or null before the first Prepare.</summary>
        public Texture Picture => _rt;

        /// <summary>
        /// Returns the panel to the list and redraws the survey, so the picture matches the scene
        /// as it is now.
        /// </summary>
        public void Prepare()
        {
            _selected = null;
            Render();
        }

        /// <summary>
        /// Treats the 2D position as (x, z) on the ground.
        /// </summary>
        static Vector2 ToMap(Vector2 xz, Rect area) => ToMap(new Vector3(xz.x, 0f, xz.y), area);

        /// <summary>
        /// Town metres to a point in area, north (+z) up. The survey keeps its proportions: it is
        /// scaled to fit and centred, so the world origin lands near the middle of the area.
        /// </summary>
        public static Vector2 ToMap(Vector3 world, Rect area)
        {
            // Uses the smaller of the two ratios so that all of Bounds fits. Example: an area
            // 1000×600 gives 1000/176 ≈ 5.68 and 600/162 ≈ 3.70, so k ≈ 3.70 and the map is about
            // 652 wide, with the spare width split evenly on both sides.
            float k = Mathf.Min(area.width / Bounds.width, area.height / Bounds.height);
            float cx = area.x + area.width / 2f, cy = area.y + area.height / 2f;
            // The centre of Bounds is (0, -15) and lands at the area centre. z is subtracted
            // because screen y grows downward, so a larger z sits higher. The world origin ends up
            // 15·k above the centre.
            return new Vector2(cx + (world.x - (Bounds.x + Bounds.width / 2f)) * k,
                               cy - (world.z - (Bounds.y + Bounds.height / 2f)) * k);
        }

        /// <summary>
        /// Draws the old survey: an overhead camera looks straight down on Bounds and renders once
        /// into the page texture, which is made on the first call and reused after.
        /// </summary>
        public void Render()
        {
            // The height keeps the aspect of Bounds: 1024·162/176 ≈ 942.5, truncated to 942. The
            // format is 24-bit depth and ARGB32 colour.
            if (_rt == null) _rt = new RenderTexture(1024, (int)(1024 * Bounds.height / Bounds.width), 24, RenderTextureFormat.ARGB32);
            // A throwaway camera is made for each call and destroyed at the end, so no camera
            // stays in the scene.
            var go = new GameObject("MapCamera");
            var cam = go.AddComponent<Camera>();
            // Placed 200 m above the centre of Bounds.
            go.transform.position = new Vector3(Bounds.x + Bounds.width / 2f, 200f, Bounds.y + Bounds.height / 2f);
            // A 90° pitch with no yaw looks straight down with +z at the top of the image, which
            // matches the north-up rule in ToMap.
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            cam.orthographic = true;
            // An orthographic size is half the visible height, so 81 covers the 162 m depth. The
            // width follows the texture aspect: 81·1024/942 ≈ 88 on each side, which matches the
            // 176 m width.
            cam.orthographicSize = Bounds.height / 2f;
            cam.targetTexture = _rt;
            // Renders one frame by hand; the camera never draws on its own schedule.
            cam.Render();
            // Detached before destruction so the texture no longer has a camera writing to it.
            cam.targetTexture = null;
            Destroy(go);
        }

        /// <summary>
        /// The map screen: the survey with a marker and name for every place, you on it, and the
        /// panel of places at the current hour on the right.
        /// </summary>
        public void Draw(float w, float h)
        {
            // Must come first, because Fill draws with _white and labels use _label, and both are
            // made there.
            Styles();
            // Covers a Draw that comes before any Prepare.
            if (_rt == null) Render();
            Fill(new Rect(0, 0, w, h), Paper);
            // The panel is a fixed 530 px wide and 30 px from the right edge. Example: with w =
            // 1920 it starts at x = 1360, which leaves the map 1300 px wide.
            var panel = new Rect(w - 560f, 30f, 530f, h - 60f);
            var area = new Rect(30f, 30f, panel.x - 60f, h - 60f);
            GUI.DrawTexture(area, Picture);
            Frame(area, Ink, 3f);
            // Markers are taken first so no label covers another place's marker; PlaceLabel lets
            // a label touch only its own.
            var taken = new List<Rect>();
            foreach (var p in Places)
            {
                // Markers are 12 px squares centred on the place. A category missing from
                // CategoryColor is drawn in Ink.
                var c = ToMap(p.At, area);
                var mark = new Rect(c.x - 6, c.y - 6, 12, 12);
                Fill(mark, CategoryColor.TryGetValue(p.Category, out var col) ? col : Ink);
                taken.Add(mark);
            }
            // Labels are placed in list order. Each one is added to taken, so earlier places get
            // the first pick of positions.
            foreach (var p in Places)
            {
                var c = ToMap(p.At, area);
                // The width is the measured name plus 8 px of padding; the height is 22.
                var r = PlaceLabel(c, _label.CalcSize(new GUIContent(p.Name)).x + 8, 22, area, taken);
                taken.Add(r);
                GUI.Label(r, p.Name, _label);
            }
            // Drawn after the markers and labels so the player marker sits on top of them.
            DrawPlayer(area);
            DrawPanel(panel, Game.Clock.Hour);
        }

        // ---- Drawing ----

        // Cached once: OnGUI runs several times a second.
        Texture2D _white;
        GUIStyle _label, _small, _title, _body, _header, _btn;

        static readonly Color Ink = new Color(0.1f, 0.09f, 0.08f, 1f);
        static readonly Color Cinnabar = new Color(0.7f, 0.18f, 0.12f, 1f);
        static readonly Color Paper = new Color(0.93f, 0.89f, 0.8f, 1f);

        /// <summary>
        /// Keys must match MapPlace.Category exactly. The panel's group headings use the same
        /// colours.
        /// </summary>
        public static readonly Dictionary<string, Color> CategoryColor = new Dictionary<string, Color>
        {
            ["Work"] = new Color(0.25f, 0.42f, 0.3f),
            ["Food & lodging"] = new Color(0.75f, 0.45f, 0.15f),
            ["Trade"] = new Color(0.2f, 0.35f, 0.6f),
            ["Learning & office"] = new Color(0.35f, 0.25f, 0.55f),
            ["Law"] = new Color(0.7f, 0.18f, 0.12f),
            ["After dark"] = new Color(0.15f, 0.15f, 0.18f),
            ["Property"] = new Color(0.5f, 0.38f, 0.22f),
            ["Town"] = new Color(0.4f, 0.4f, 0.38f),
        };

        /// <summary>
        /// At is (x, z) in town metres inside Bounds. The order matters: labels are placed in this
        /// order, and the panel starts a new heading whenever the category changes, so places of
        /// one category are kept next to each other.
        /// </summary>
        public static readonly List<MapPlace> Places = new List<MapPlace>
        {
            new MapPlace { Name = "River docks", Chinese = "码头", Category = "Work", At = new Vector2(-12f, 42.5f), Open = 6, Close = 18,
                What = "Porter work: shoulder a rice sack and carry it to the warehouse for 3 wen a sack. The dockside toughs hang about here by day: they'll guard you, or hurt you, for money." },
            new MapPlace { Name = "Grain warehouse", Chinese = "粮仓", Category = "Work", At = new Vector2(5.8f, 33f), Open = 6, Close = 18,
                What = "Deliver rice sacks from the docks to the tally desk and get paid." },
            new MapPlace { Name = "South fields", Chinese = "南田", Category = "Work", At = new Vector2(0f, -60f),
                What = "Fifteen paddies. Lease (45 wen a season) or buy (240 wen) one at the paddy itself, plant seedlings, tend daily, harvest in 24 days. Your fields are ringed in red." },
            new MapPlace { Name = "Watch hut", Chinese = "更铺", Category = "Work", At = new Vector2(-71f, 6.4f), Open = 19, Close = 5,
                What = "Sign on as night watchman (19:00–05:00). Each of the five watches, strike the four gong posts (west gate, dock lane, yamen court, temple gate) for 6 wen a round." },
            new MapPlace { Name = "Night market", Chinese = "夜市", Category = "Work", At = new Vector2(-1f, -5.4f), Open = 18, Close = 2,
                What = "Rent a pitch (3 wen), bake sesame cakes (10 for 10 wen), set your price and cry your wares; busiest 19:00–22:00. If you can write, write letters for the townsfolk." },
            new MapPlace { Name = "Tofu workshop", Chinese = "豆腐坊", Category = "Work", At = new Vector2(-28f, -6.3f), Open = 2, Close = 7,
                What = "Push the bean mill before dawn: 2 hours, 8 wen and a bowl of soy milk. Once a night." },
            new MapPlace { Name = "Fishing jetty", Chinese = "钓台", Category = "Work", At = new Vector2(23f, 46f),
                What = "Cut a bamboo rod and fish at any hour; dawn and dusk bite best, winter worst. Sell the catch at the inn kitchen or grill it for supper." },
            new MapPlace { Name = "Bun stall", Chinese = "包子摊", Category = "Food & lodging", At = new Vector2(-8f, -6.6f), Open = 5, Close = 20,
                What = "Steamed buns, 2 wen. Cheapest food in town. (F at night: rob the till.)" },
            new MapPlace { Name = "Noodle shop", Chinese = "面馆", Category = "Food & lodging", At = new Vector2(4f, 4f), Open = 6, Close = 21,
                What = "A bowl of noodles, 6 wen. Fills you till sundown." },
            new MapPlace { Name = "Inn of the Willow", Chinese = "柳店", Category = "Food & lodging", At = new Vector2(-40f, -5.5f),
                What = "Rent a mat for 5 wen: a full night's rest. Safer than sleeping rough: shout, and the whole house wakes. The kitchen hatch hires table-waiters 17:00–24:00 and buys fish at any hour." },
            new MapPlace { Name = "Temple of Clear Light", Chinese = "清光寺", Category = "Food & lodging", At = new Vector2(61f, 0f),
                What = "Sleep free on the porch (you may catch a chill). Study free at the reading desk beside it (05:00–22:00). The monks are kind." },
            new MapPlace { Name = "Broker Qian's office", Chinese = "牙行", Category = "Trade", At = new Vector2(-16f, -5f), Open = 7, Close = 19,
                What = "Hire workers and bodyguards. Lease or buy paddies and buildings." },
            new MapPlace { Name = "Fang's counting house", Chinese = "柜坊", Category = "Trade", At = new Vector2(-16f, 6.4f), Open = 7, Close = 19,
                What = "The bank. Deposit coin where thieves can't reach it (it earns a little), borrow against a deed or on your word, and pawn rice, tea or cloth. Pay late and the house's men come for you." },
            new MapPlace { Name = "Granary", Chinese = "粮市", Category = "Trade", At = new Vector2(16f, -5f), Open = 6, Close = 19,
                What = "Buy and sell rice, tea and cloth. Prices change with the season." },
            new MapPlace { Name = "Trader's mooring", Chinese = "客船", Category = "Trade", At = new Vector2(-3f, 45.5f), Open = 6, Close = 18,
                What = "A southern junk docks every 5 days: cheap tea and cloth, and a good price for your rice.",
                Here = gm => Economy.Market.TraderInTown(gm.Clock.DayIndex) },
            new MapPlace { Name = "Bookshop", Chinese = "书坊", Category = "Learning & office", At = new Vector2(28f, 6.4f), Open = 7, Close = 19,
                What = "A primer (25 wen) teaches you to read. The classics (120 wen) are what the exams test." },
            new MapPlace { Name = "Schoolmaster's school", Chinese = "私塾", Category = "Learning & office", At = new Vector2(-28f, 6.4f), Open = 8, Close = 17,
                What = "Lessons for 15 wen. The schoolmaster is a respectable guarantor for the exams, if he likes you." },
            new MapPlace { Name = "County yamen", Chinese = "县衙", Category = "Learning & office", At = new Vector2(30f, -28f), Open = 8, Close = 17,
                What = "Copying work once you can read. The exam notice board. Your desk if you hold office. Lay a hired killer's confession before the clerks. If you're wanted, the runners will seize you at the gate." },
            new MapPlace { Name = "Grievance drum", Chinese = "鸣冤鼓", Category = "Law", At = new Vector2(27.6f, -21.2f),
                What = "Beat it at any hour: report a crime against you, accuse someone (lie, and you get their punishment), or give yourself up." },
            new MapPlace { Name = "Gambling den", Chinese = "赌坊", Category = "After dark", At = new Vector2(-52f, -6.3f),
                What = "Dice, big or small, at any hour. Honest dice favour the house a little. A loaded die wins far more, but if they catch you: a beating and a 3-day ban." },
            new MapPlace { Name = "Fence's sampan", Chinese = "销赃船", Category = "After dark", At = new Vector2(-23.2f, 46f), Open = 19, Close = 5,
                What = "After dark only. Sells a disguise (bamboo hat and face cloth) and a knife; buys stolen goods, no questions asked." },
            new MapPlace { Name = "West shophouse", Category = "Property", At = new Vector2(-40f, 6.5f), PropertyId = "shop_west",
                What = "A shophouse for lease or sale. Live in it, open a shop, or let it out." },
            new MapPlace { Name = "East shophouse", Category = "Property", At = new Vector2(40f, 6.5f), PropertyId = "shop_east",
                What = "A shophouse for lease or sale. Live in it, open a shop, or let it out." },
            new MapPlace { Name = "South shophouse", Category = "Property", At = new Vector2(40f, -6.5f), PropertyId = "shop_south",
                What = "A shophouse for lease or sale. Live in it, open a shop, or let it out." },
            new MapPlace { Name = "East building lot", Category = "Property", At = new Vector2(52f, -11f), PropertyId = "lot_east",
                What = "An empty lot. Buy it and build a cottage, yourself or with hired builders." },
            new MapPlace { Name = "West gate", Chinese = "西门", Category = "Town", At = new Vector2(-78f, 0f),
                What = "The town wall's west gate. Beyond: the road to the prefecture (not yet open)." },
            new MapPlace { Name = "East gate", Chinese = "东门", Category = "Town", At = new Vector2(78f, 0f),
                What = "The town wall's east gate." },
            new MapPlace { Name = "West lanes", Chinese = "西巷", Category = "Town", At = new Vector2(-62f, 0f),
                What = "Where half the townsfolk live. Quiet and dark at night." },
            new MapPlace { Name = "East lanes", Chinese = "东巷", Category = "Town", At = new Vector2(44f, 0f),
                What = "Homes behind the east end of the market street." },
        };

        void Styles()
        {
            // Runs on the first call only. It is called from Draw because GUI.skin can only be
            // read during a GUI pass.
            if (_label != null) return;
            // A white texture that Fill tints through GUI.color to draw any solid colour.
            _white = Texture2D.whiteTexture;
            _label = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _label.normal.textColor = Ink;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
            _small.normal.textColor = Ink;
            // Built from _small, so it keeps word wrap and the Ink colour; the header below then
            // gets Cinnabar.
            _body = new GUIStyle(_small) { fontSize = 18 };
            _title = new GUIStyle(_small) { fontSize = 30, fontStyle = FontStyle.Bold };
            _header = new GUIStyle(_small) { fontSize = 19, fontStyle = FontStyle.Bold };
            _header.normal.textColor = Cinnabar;
            _btn = new GUIStyle(GUI.skin.button) { fontSize = 15, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 6, 3, 3) };
            _btn.normal.textColor = Ink;
            _btn.hover.textColor = Cinnabar;
            // Solid 1×1 textures give the buttons a plain paper look instead of the skin's default
            // background.
            _btn.normal.background = Tex(new Color(0.88f, 0.83f, 0.72f));
            _btn.hover.background = Tex(new Color(0.95f, 0.91f, 0.82f));
        }

        static Texture2D Tex(Color c) { var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t; }

        /// <summary>
        /// Resets GUI.color to white afterwards, or every later GUI call would be tinted.
        /// </summary>
        void Fill(Rect r, Color c) { GUI.color = c; GUI.DrawTexture(r, _white); GUI.color = Color.white; }
        /// <summary>
        /// Draws four strips of thickness t along the edges, inside r.
        /// </summary>
        void Frame(Rect r, Color c, float t = 2f) { Fill(new Rect(r.x, r.y, r.width, t), c); Fill(new Rect(r.x, r.yMax - t, r.width, t), c); Fill(new Rect(r.x, r.y, t, r.height), c); Fill(new Rect(r.xMax - t, r.y, t, r.height), c); }

        /// <summary>
        /// Where a label should go: try the compass points around its place, keep it
        /// inside the map area and off every other label.
        /// </summary>
        public static Rect PlaceLabel(Vector2 c, float w, float h, Rect area, List<Rect> taken)
        {
            // Tried in order: right, left, above, below, then the four diagonals. The 11/12 px
            // gaps clear the marker, which reaches 6 px from c.
            var candidates = new[] {
                new Rect(c.x + 11, c.y - h / 2, w, h),
                new Rect(c.x - 11 - w, c.y - h / 2, w, h),
                new Rect(c.x - w / 2, c.y - 12 - h, w, h),
                new Rect(c.x - w / 2, c.y + 12, w, h),
                new Rect(c.x + 11, c.y - 12 - h, w, h),
                new Rect(c.x + 11, c.y + 12, w, h),
                new Rect(c.x - 11 - w, c.y - 12 - h, w, h),
                new Rect(c.x - 11 - w, c.y + 12, w, h),
            };
            foreach (var r in candidates)
            {
                // Any candidate that crosses the map area's edge is skipped.
                if (r.xMin < area.xMin || r.xMax > area.xMax || r.yMin < area.yMin || r.yMax > area.yMax) continue;
                bool clash = false;
                foreach (var t in taken)
                    if (t.Overlaps(r) && !(t.Contains(c) && t.width <= 18)) { clash = true; break; }
                if (!clash) return r;
            }
            // Nothing fits cleanly: the first choice, or the left one if it runs off the right edge.
            var fb = candidates[0];
            if (fb.xMax > area.xMax) fb = candidates[1];
            return fb;
        }

        /// <summary>You: a red disc facing the way you look, with a wedge of nose.</summary>
        void DrawPlayer(Rect area)
        {
            var t = Game.PlayerTransform;
            var p = ToMap(t.position, area);
            // Yaw is in degrees, clockwise seen from above, with 0 facing +z.
            float yaw = t.eulerAngles.y;
            var saved = GUI.matrix;
            // A positive angle turns the GUI clockwise on screen. The nose is drawn pointing up
            // (north), so a yaw of 90, facing +x, turns it to point east.
            GUIUtility.RotateAroundPivot(yaw, p);
            // A paper square 2 px larger than the disc gives it a light outline.
            Fill(new Rect(p.x - 9, p.y - 9, 18, 18), Paper);
            Fill(new Rect(p.x - 7, p.y - 7, 14, 14), Cinnabar);
            Fill(new Rect(p.x - 2.5f, p.y - 20f, 5, 14), Cinnabar);   // the way you are facing
            // Restored so that the tag and the panel are drawn upright.
            GUI.matrix = saved;
            // Placed below and to the right of the marker, and not rotated.
            var tag = new Rect(p.x + 12, p.y + 6, 60, 22);
            Fill(tag, Cinnabar);
            var tagStyle = new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter };
            tagStyle.normal.textColor = Paper;
            GUI.Label(tag, "You", tagStyle);
        }

        void DrawPanel(Rect r, int hour)
        {
            // Almost opaque paper, so the map barely shows through.
            Fill(r, new Color(Paper.r, Paper.g, Paper.b, 0.96f));
            Frame(r, Ink, 2f);
            float x = r.x + 18, y = r.y + 14, w = r.width - 36;

            // Law.LocationAt gives a key for Locations.Get. A null result reads as "the town".
            var near = Game.Locations.Get(Game.Law.LocationAt(Game.PlayerTransform.position));
            GUI.Label(new Rect(x, y, w, 26), "You are near: " + (near?.Name ?? "the town"), _header);
            y += 34;

            if (_selected != null)
            {
                var p = _selected;
                GUI.Label(new Rect(x, y, w, 38), p.Name + (p.Chinese != null ? " (" + p.Chinese + ")" : ""), _title);
                y += 44;
                // A place counts as open only when it is inside its hours and its Here check, if
                // it has one, passes.
                bool open = p.IsOpen(hour) && (p.Here == null || p.Here(Game));
                // This text appears for any place whose Here returns false. In Places only the
                // trader's mooring has one.
                string status = p.Here != null && !p.Here(Game) ? "The junk isn't moored today (" + p.Hours + " when it is)."
                              : open ? "Open now · " + p.Hours
                              : "Closed now · " + p.Hours;
                GUI.Label(new Rect(x, y, w, 26), status, new GUIStyle(_body) { fontStyle = FontStyle.Italic });
                y += 32;
                string what = p.What;
                // A null Estate, or a property it doesn't know, adds no ownership line.
                var prop = p.PropertyId != null ? Game.Estate?.Prop(p.PropertyId) : null;
                if (prop != null)
                {
                    // Tenure None means it is still on the market; any other tenure is shown as
                    // the player's own.
                    what += prop.Tenure == Economy.Tenure.None
                        ? $"\nFor lease or sale (lease {prop.LeaseRent} wen/season, buy {prop.BuyPrice} wen). See the board out front or Broker Qian."
                        : $"\nYOURS ({(prop.Tenure == Economy.Tenure.Owned ? "owned" : "leased")}), used as: {prop.Use.ToString().ToLower()}.";
                }
                // Straight-line distance on the ground (x, z) in town metres, shown as paces and
                // rounded to a whole number.
                float dist = Vector2.Distance(p.At, new Vector2(Game.PlayerTransform.position.x, Game.PlayerTransform.position.z));
                what += $"\n\nAbout {dist:0} paces from you.";
                // The height is measured with word wrap at width w, so the Back button always
                // lands below the text.
                float h = _body.CalcHeight(new GUIContent(what), w);
                GUI.Label(new Rect(x, y, w, h), what, _body);
                y += h + 16;
                // The click clears _selected, and the list appears on the next GUI pass.
                if (GUI.Button(new Rect(x, y, 160, 30), "Back to the list", _btn)) _selected = null;
            }
            else
            {
                GUI.Label(new Rect(x, y, w, 24), "Places, and what you can do there", _header);
                y += 30;
                // Grouped by what you go there for
                string group = null;
                // A heading is drawn whenever the category differs from the previous place's, so a
                // category split across the list would get two headings.
                foreach (var p in Places)
                {
                    if (p.Category != group)
                    {
                        group = p.Category;
                        var gs = new GUIStyle(_small) { fontStyle = FontStyle.Bold };
                        gs.normal.textColor = CategoryColor.TryGetValue(group, out var gc) ? gc : Ink;
                        // Stops when less than 50 px is left, which is room for a heading and one
                        // row; the places after that are not listed.
                        if (y + 50 > r.yMax) return;
                        GUI.Label(new Rect(x, y, w, 22), group, gs);
                        y += 22;
                    }
                    // Each row needs 28 px plus an 8 px bottom margin; there is no scrolling, so
                    // any places that don't fit are left out.
                    if (y + 28 > r.yMax - 8) return;
                    bool open = p.IsOpen(hour) && (p.Here == null || p.Here(Game));
                    string label = p.Name + (open ? "" : "  (closed)");
                    // Choosing a place turns the panel into its detail view.
                    if (GUI.Button(new Rect(x + 8, y, w - 8, 26), label, _btn)) _selected = p;
                    y += 28;
                }
            }
        }
    }
}
