/*
 * Lays out the whole town as a tree of Unity primitives and attaches the gameplay components that
 * make its places usable. Build asks the DistrictStreamer for three district roots and puts
 * ground, river and mountains under a separate scenery node on root. It then fills Market Street
 * and the riverside, calls BuildGrow, BuildSociety and BuildOddJobs to add to those same roots,
 * and finishes with the south fields. Props are cubes from Box (world position) or Part (position
 * local to a parent), composed by Building, Stall, Roof and the other helpers, with materials from
 * InkMaterials.Get. Named places go into the LocationRegistry as they are built, and components
 * needing settings or scene references get them right after AddComponent.
 */
using Ancient.Core;
using Ancient.Rendering;
using UnityEngine;

namespace Ancient.World
{
    /// <summary>
    /// Builds the town in three streamed districts: Market Street (shops, the inn, the temple
    /// and the yamen), the riverside docks with willows and boats, and the south fields. Ground,
    /// river and mountains stay always on, and every named place is registered as a location.
    /// </summary>
    public static class TownBuilder
    {
        /// <summary>
        /// Spawn point at the east end of Market Street, just west of the temple porch, which spans
        /// x 58.4 to 60. A y of 0.1 is a little above the street's top surface at 0.03. As an Euler
        /// yaw, PlayerStartYaw of -90 turns forward (+z) to -x, looking west down the street.
        /// </summary>
        public static Vector3 PlayerStart = new Vector3(58f, 0.1f, -1.5f);

        /// <summary>The player's facing at PlayerStart: yaw in degrees about the up axis.</summary>
        public const float PlayerStartYaw = -90f;
        /// <summary>The yaw for someone standing at YamenFront, facing the yamen.</summary>
        public const float YamenFrontYaw = 90f;

        /// <summary>
        /// Stands inside the yamen court, which spans x 19 to 29 and z -35 to -21. A yaw of 90
        /// turns forward to +x, toward the yamen's front at about x 29.
        /// </summary>
        public static Vector3 YamenFront = new Vector3(23.5f, 0.1f, -28f);

        /// <summary>Creates the three districts and the always-on scenery, then fills each
        /// district with its buildings, props and job spots.</summary>
        public static void Build(Transform root, DistrictStreamer streamer, LocationRegistry locs)
        {
            // Each district is a streamer entry with a name, a parent, a centre and a size value,
            // and its Root is where that district's objects are parented. Putting an object under
            // the wrong root ties it to the wrong district. The centres run north to south:
            // riverside at z 45, market at 0, fields at -65.
            Transform market = streamer.Add("Market Street", root, new Vector3(0f, 0f, 0f), 75f).Root.transform;
            Transform river = streamer.Add("Riverside", root, new Vector3(0f, 0f, 45f), 60f).Root.transform;
            Transform fields = streamer.Add("South Fields", root, new Vector3(0f, 0f, -65f), 45f).Root.transform;

            // Scenery hangs straight off root rather than off a streamer entry, so it belongs to
            // no district.
            Transform scenery = new GameObject("Scenery (always on)").transform;
            scenery.SetParent(root, false);
            // Ground tops sit at y 0 (centre -0.5, 1 thick). South ground spans z -250 to 42 and
            // north ground z 72 to 200. That leaves a 30-wide gap, which the river bed fills from
            // z 42 to 72 with its top at -0.6.
            Box(scenery, "Ground South", new Vector3(0f, -0.5f, -104f), new Vector3(400f, 1f, 292f), InkMaterials.Earth);
            Box(scenery, "Ground North", new Vector3(0f, -0.5f, 136f), new Vector3(400f, 1f, 128f), InkMaterials.Earth);
            Box(scenery, "River Bed", new Vector3(0f, -1.1f, 57f), new Vector3(400f, 1f, 30f), new Color(0.5f, 0.5f, 0.46f));
            GameObject water = Box(scenery, "River", new Vector3(0f, -0.3f, 57f), new Vector3(400f, 0.05f, 30f), InkMaterials.Water);
            // With its collider gone, the water surface at -0.3 is only visual, and the bed's
            // collider below is the solid surface.
            Object.DestroyImmediate(water.GetComponent<Collider>());

            // Invisible wall along the bank: you cannot just walk into the water.
            GameObject bank = Box(scenery, "River Barrier", new Vector3(0f, 1f, 58f), new Vector3(400f, 4f, 1f), Color.white);
            // Hiding the renderer leaves the cube's collider in place. The wall spans z 57.5 to
            // 58.5, north of the dock (which reaches z 48) and the fishing jetty, so both stay
            // reachable.
            bank.GetComponent<Renderer>().enabled = false;
            Mountains(scenery);

            // Market Street.
            Box(market, "Street", new Vector3(0f, 0.01f, 0f), new Vector3(150f, 0.04f, 8f), InkMaterials.Stone);
            // Eight shophouse x positions, symmetric about 0, leaving x -16 to 16 free for the
            // stalls and the noodle house. North-row houses sit at z 11 with yaw 180, so their
            // fronts face the street. South-row houses sit at z -11 with yaw 0.
            float[] xs = { -52f, -40f, -28f, -16f, 16f, 28f, 40f, 52f };
            int n = 0;
            foreach (float x in xs)
            {
                // Heights follow n % 3. For n 1, 4 and 7 (x -40, 16 and 52) the north house is 5.2
                // high and the south one 4; otherwise they are 4 and 4.6. The two rows therefore
                // never take their taller height at the same x. Pillar colour alternates with n %
                // 2 and is flipped between rows.
                bool tall = n % 3 == 1;
                Building(market, $"Shophouse N{n}", new Vector3(x, 0f, 11f), new Vector3(9f, tall ? 5.2f : 4f, 8f), 180f, n % 2 == 0);
                // South slots at x -40 and x 52 are skipped, compared within 1 unit rather than by
                // exact float equality. The inn fills the first slot and the east building lot the
                // second.
                if (Mathf.Abs(x + 40f) > 1f && Mathf.Abs(x - 52f) > 1f)
                {
                    Building(market, $"Shophouse S{n}", new Vector3(x, 0f, -11f), new Vector3(9f, tall ? 4f : 4.6f, 8f), 0f, n % 2 == 1);
                }
                // n counts every slot, skipped or not, so the names S1 and S7 never occur.
                n++;
            }

            // Yaw 0 puts the inn's front face at z -12 + 4.55 = -7.45, so the mat counter at z -7
            // stands just outside its door.
            Building(market, "Inn of the Willow", new Vector3(-40f, 0f, -12f), new Vector3(10f, 6.5f, 9f), 0f, true);
            Banner(market, new Vector3(-36f, 0f, -6.6f), new Color(0.75f, 0.68f, 0.5f));
            GameObject counter = Box(market, "Inn Mat Counter", new Vector3(-40f, 0.5f, -7f), new Vector3(2.4f, 1f, 0.8f), InkMaterials.Wood);
            // Only Label is set. Price, Rough and Quality keep whatever defaults SleepSpot
            // declares, unlike the temple porch below.
            counter.AddComponent<Ancient.Economy.SleepSpot>().Label = "Inn mat";
            locs.Add(new WorldLocation("inn", "Inn of the Willow", "Market Street",
                new Vector3(-40f, 0f, -5.5f), 3f));
            // The bun stall sets only its two names, so seller, price, satiety and hours stay at
            // FoodVendor's defaults. The noodle counter below overrides all of them.
            GameObject bunStall = Stall(market, "Bun Stall", new Vector3(-8f, 0f, -5.2f), new Color(0.72f, 0.64f, 0.48f));
            Ancient.Economy.FoodVendor bun = bunStall.AddComponent<Ancient.Economy.FoodVendor>();
            bun.ShopName = "Bun stall";
            bun.ItemName = "steamed bun";
            locs.Add(new WorldLocation("bun_stall", "Bun stall", "Market Street",
                new Vector3(-8f, 0f, -6.6f), 1.2f));
            // This stall stands on the north side at z 5.4. That is between the street's edge at z
            // 4 and the Noodle House front at z 6.95 (11 - 4.05 with yaw 180).
            GameObject noodleStall = Stall(market, "Noodle Counter", new Vector3(4f, 0f, 5.4f), new Color(0.60f, 0.45f, 0.32f));
            Ancient.Economy.FoodVendor noodleV = noodleStall.AddComponent<Ancient.Economy.FoodVendor>();
            noodleV.ShopName = "Noodle shop";
            noodleV.ItemName = "bowl of noodles";
            noodleV.Seller = Ancient.NPC.NpcRole.NoodleCook;
            noodleV.Price = Balance.NoodlePrice;
            noodleV.Satiety = Balance.NoodleSatiety;
            // The hours are plain integers, 6 and 21; how they are compared with the game clock is
            // up to FoodVendor.
            noodleV.OpenHour = 6;
            noodleV.CloseHour = 21;
            Building(market, "Noodle House", new Vector3(4f, 0f, 11f), new Vector3(8f, 4.2f, 8f), 180f, true);
            locs.Add(new WorldLocation("noodle_shop", "Noodle shop", "Market Street",
                new Vector3(4f, 0f, 4f), 2.5f));

            // The radius-22 circle around the origin also contains the bun stall and noodle shop
            // spots, so several registered locations overlap here.
            locs.Add(new WorldLocation("market_street", "Market street", "Market Street",
                new Vector3(0f, 0f, 0f), 22f));
            locs.Add(new WorldLocation("homes_west", "West lanes", "Market Street",
                new Vector3(-62f, 0f, 0f), 6f));
            locs.Add(new WorldLocation("homes_east", "East lanes", "Market Street",
                new Vector3(42f, 0f, 2f), 6f));
            // The temple's terrace spans x 59 to 69 and stands 0.8 high. The porch below spans x
            // 58.4 to 60 and is 0.5 high, overlapping the terrace edge as a step up to it.
            Temple(market, new Vector3(64f, 0f, 0f));
            // Temple porch: a stone porch, free to sleep rough on, a notch worse than a proper mat.
            GameObject porch = Box(market, "Temple Porch", new Vector3(59.2f, 0.25f, 0f),
                new Vector3(1.6f, 0.5f, 7f), InkMaterials.Stone);
            Ancient.Economy.SleepSpot porchSpot = porch.AddComponent<Ancient.Economy.SleepSpot>();
            porchSpot.Label = "Temple porch";
            porchSpot.Price = 0;
            porchSpot.Rough = true;
            porchSpot.Quality = Balance.RoughSleepQuality;
            // A y of 0.8 matches the terrace top (centre 0.4 plus half of 0.8), where most other
            // spots use ground level.
            locs.Add(new WorldLocation("temple", "Temple of Clear Light", "Market Street",
                new Vector3(62.5f, 0.8f, 0f), 3f));

            // Each Wall call builds one gated wall at the given x. At ±78 the walls stand just
            // beyond the ends of the 150-long street, which runs from x -75 to 75.
            Wall(market, -78f);
            Wall(market, 78f);

            // Riverside.
            Box(river, "Lane to Docks", new Vector3(-6f, 0.01f, 20f), new Vector3(5f, 0.04f, 32f), InkMaterials.Stone);
            // The dock spans x -20 to 0 and z 40 to 48, reaching 6 units out over the river bed,
            // which starts at z 42.
            Box(river, "Dock", new Vector3(-10f, 0.1f, 44f), new Vector3(20f, 0.2f, 8f), InkMaterials.Wood);
            for (int p = 0; p < 6; p++)
            {
                // Six posts stand at x -19, -15.4, -11.8, -8.2, -4.6 and -1, near the dock's outer
                // edge. Each runs from y -1.1 up to 0.3.
                Box(river, "Dock Post", new Vector3(-19f + p * 3.6f, -0.4f, 47.6f), new Vector3(0.3f, 1.4f, 0.3f), InkMaterials.Ink);
            }

            // The barge sits in the water at z 51, north of the dock's end.
            Boat(river, new Vector3(-10f, -0.35f, 51f));

            // The pile's own position is set, but Box places each sack by world position, so these
            // numbers do not move the sacks. SackPile is added to this group, above all seven
            // sacks.
            GameObject sacks = new GameObject("Rice Sacks");
            sacks.transform.SetParent(river, false);
            sacks.transform.position = new Vector3(-12f, 0.2f, 42.5f);
            for (int k = 0; k < 7; k++)
            {
                // k % 4 picks one of four columns (x -13, -12.3, -11.6, -10.9), and k / 4, integer
                // division, picks the layer. Sacks 0 to 3 lie at y 0.45, and sacks 4 to 6 stack at
                // 0.95 on the first three.
                GameObject sack = Box(sacks.transform, "Sack",
                    new Vector3(-12f + (k % 4) * 0.7f - 1f, 0.45f + (k / 4) * 0.5f, 42.5f),
                    new Vector3(0.65f, 0.5f, 0.9f), new Color(0.78f, 0.7f, 0.52f));
                // Each sack is turned a further 13 degrees, so sack 6 sits at 78.
                sack.transform.rotation = Quaternion.Euler(0f, k * 13f, 0f);
            }
            sacks.AddComponent<Ancient.Economy.SackPile>();
            locs.Add(new WorldLocation("docks", "River docks", "Riverside", new Vector3(-8f, 0.2f, 43f), 6f));

            // South landing: open water, a sampan and a lantern — the fence's way out.
            Box(river, "Sampan Hull", new Vector3(-23.2f, -0.05f, 46f), new Vector3(1.8f, 0.5f, 4.2f), InkMaterials.Wood);

            // The awning keeps its look but loses its collider; the hull below keeps one.
            Object.DestroyImmediate(Box(river, "Sampan Awning", new Vector3(-23.2f, 0.75f, 46.3f), new Vector3(1.5f, 0.9f, 2.2f), InkMaterials.Roof).GetComponent<Collider>());
            // The lantern cube keeps its collider and carries FenceBoat; its light child is added
            // next.
            GameObject lantern = Box(river, "Fence's Lantern", new Vector3(-19.6f, 0.9f, 45.2f), new Vector3(0.35f, 0.5f, 0.35f), new Color(0.75f, 0.32f, 0.18f));
            lantern.AddComponent<Ancient.Crime.FenceBoat>();
            // Parented with worldPositionStays false, the new light takes the lantern's local
            // origin and shines from the lantern's centre. Its intensity of 1.6 is a little above
            // the Lantern helper's 1.4.
            Light glow = new GameObject("Lantern Glow").AddComponent<Light>();
            glow.transform.SetParent(lantern.transform, false);
            glow.type = LightType.Point;
            glow.range = 7f;
            glow.intensity = 1.6f;
            glow.color = new Color(1f, 0.62f, 0.3f);
            // Yaw -90 turns the warehouse front toward -x, facing the dock lane. With depth 10 the
            // front lies at x 14 - 5.05 = 8.95, so the tally desk at x 5.8 stands in front of it.
            Building(river, "Grain Warehouse", new Vector3(14f, 0f, 33f), new Vector3(14f, 6f, 10f), -90f, false);
            // Sacks from the docks are delivered at the warehouse tally desk.
            GameObject tally = Box(river, "Warehouse Tally Desk", new Vector3(5.8f, 0.5f, 33f),
                new Vector3(0.8f, 1f, 2.4f), InkMaterials.Wood);
            tally.AddComponent<Ancient.Economy.SackDropoff>();
            locs.Add(new WorldLocation("warehouse", "Grain warehouse", "Riverside",
                new Vector3(4f, 0f, 33f), 2.5f));

            // Ten riverside willows stand at x -50, -36, -28, -14, -6, 8, 16, 30, 38 and 52. They
            // step by 11, with every odd one pushed 3 further east. z cycles through 39.5, 40.5
            // and 41.5 with i % 3, so the row is uneven.
            for (int i = 0; i < 10; i++)
            {
                Willow(river, new Vector3(-50f + i * 11f + (i % 2) * 3f, 0f, 39.5f + (i % 3)));
            }

            for (int i = 0; i < 4; i++)
            {
                // Three willows go along z -26, at x -66, -22 and 66. The i == 2 slot would fall
                // at (22, -26), inside the yamen court (x 19 to 29), so that one is placed at (12,
                // -32) instead.
                Willow(market, i == 2 ? new Vector3(12f, 0f, -32f) : new Vector3(-66f + i * 44f, 0f, -26f));
            }

            // These add more objects to the same market and river roots, so they must run after
            // the streamer.Add calls that create those transforms.
            BuildGrow(market, river, locs);
            BuildSociety(market, locs);
            BuildOddJobs(market, river, locs);

            // South fields.
            for (int col = 0; col < 5; col++)
            {
                for (int row = 0; row < 3; row++)
                {
                    // Columns give x -40, -20, 0, 20 and 40, and rows give z -45, -61 and -77.
                    // With 18 by 14 plots, neighbours are 2 apart in both directions. The index
                    // row * 5 + col numbers plots 0 to 14 row by row; for example, row 1, col 3 is
                    // plot 8.
                    Vector3 c = new Vector3(-40f + col * 20f, 0.02f, -45f - row * 16f);
                    // The visible paddy loses its collider, and Paddy adds a trigger of the same
                    // footprint on a separate object. Only the middle row gets the Field colour.
                    Object.DestroyImmediate(Box(fields, "Paddy", c, new Vector3(18f, 0.06f, 14f),
                        row == 1 ? InkMaterials.Field : new Color(0.68f, 0.7f, 0.52f)).GetComponent<Collider>());
                    Paddy(fields, row * 5 + col, c, 18f, 14f);
                }
            }

            // Multiplying a Color by a float in Unity scales alpha as well as red, green and blue.
            Box(fields, "Field Path", new Vector3(0f, 0.03f, -40f), new Vector3(4f, 0.05f, 60f), InkMaterials.Earth * 0.95f);

            // The two farmhouses face inward: yaw 90 turns the west one's front to +x, and yaw -90
            // turns the east one's to -x.
            Building(fields, "Farmhouse", new Vector3(-62f, 0f, -60f), new Vector3(8f, 3.6f, 7f), 90f, false);
            Building(fields, "Farmhouse", new Vector3(62f, 0f, -70f), new Vector3(8f, 3.6f, 7f), -90f, false);
            // Radius 30 around (0, -60) covers the middle of the plot grid, which itself spans x
            // -49 to 49 and z -84 to -38.
            locs.Add(new WorldLocation("fields", "South fields", "South Fields",
                new Vector3(0f, 0f, -60f), 30f));
        }

        /// <summary>Brokers, banks, granaries, buildable land, a cottage, a trader.</summary>
        private static void BuildGrow(Transform market, Transform river, LocationRegistry locs)
        {
            // The broker counter stands in front of south shophouse S3 at x -16, whose front lies
            // at z -6.95. The component goes on the counter cube itself, and the ledger rests on
            // its top at y 1.
            Box(market, "Broker Counter", new Vector3(-16f, 0.5f, -6.3f), new Vector3(2.6f, 1f, 0.8f),
                InkMaterials.Lacquer * 0.9f).AddComponent<Ancient.Economy.BrokerDesk>();
            Box(market, "Broker Ledger", new Vector3(-16.5f, 1.04f, -6.3f), new Vector3(0.5f, 0.08f, 0.35f), InkMaterials.Paper);
            Banner(market, new Vector3(-12.6f, 0f, -6.6f), new Color(0.30f, 0.32f, 0.36f));
            locs.Add(new WorldLocation("broker", "Broker Qian's office", "Market Street",
                new Vector3(-16f, 0f, -5f), 1.5f));

            // The counting house mirrors the broker on the north side, before shophouse N3, whose
            // front is at z 6.95. The cash strings land at x -15.6, -15.25 and -14.9.
            Box(market, "Counting House Counter", new Vector3(-16f, 0.5f, 6.4f), new Vector3(2.8f, 1f, 0.8f),
                InkMaterials.Lacquer).AddComponent<Ancient.Economy.BankCounter>();
            Box(market, "Abacus", new Vector3(-16.6f, 1.05f, 6.4f), new Vector3(0.6f, 0.06f, 0.3f), InkMaterials.Wood * 0.7f);
            for (int i = 0; i < 3; i++)
            {
                Box(market, "String of Cash", new Vector3(-15.6f + i * 0.35f, 1.08f, 6.45f),
                    new Vector3(0.22f, 0.12f, 0.5f), new Color(0.55f, 0.5f, 0.32f));
            }
            Box(market, "Strongbox", new Vector3(-18.3f, 0.4f, 6.4f), new Vector3(0.9f, 0.8f, 0.7f), InkMaterials.Ink * 1.6f);
            Banner(market, new Vector3(-12.4f, 0f, 6.6f), new Color(0.62f, 0.50f, 0.22f));
            locs.Add(new WorldLocation("bank", "Fang's counting house", "Market Street",
                new Vector3(-16f, 0f, 5.2f), 1.5f));

            // The granary counter stands before south shophouse S4 at x 16. Its baskets land at x
            // 14.6, 15.7 and 16.8 on the counter top.
            Box(market, "Granary Counter", new Vector3(16f, 0.5f, -6.3f), new Vector3(3f, 1f, 0.8f),
                InkMaterials.Wood).AddComponent<Ancient.Economy.MarketCounter>();
            for (int i = 0; i < 3; i++)
            {
                Box(market, "Grain Basket", new Vector3(14.6f + i * 1.1f, 1.2f, -6.3f),
                    new Vector3(0.7f, 0.4f, 0.6f), new Color(0.8f, 0.72f, 0.5f));
            }
            Banner(market, new Vector3(19.6f, 0f, -6.6f), new Color(0.78f, 0.64f, 0.36f));
            locs.Add(new WorldLocation("granary", "Granary", "Market Street",
                new Vector3(16f, 0f, -5f), 1.5f));

            // Three shophouses for sale along the street, and a building lot at the east end.
            Board(market, "shop_west", new Vector3(-37.4f, 0f, 6.1f), locs, "West shophouse", new Vector3(-40f, 0f, 5.5f));
            // Each Board call builds a sign and registers a location under the same id, with the
            // work spot a little to one side of the sign. shop_west and shop_east stand beside
            // north shophouses N1 and N6, and shop_south beside south shophouse S6.
            Board(market, "shop_east", new Vector3(42.6f, 0f, 6.1f), locs, "East shophouse", new Vector3(40f, 0f, 5.5f));
            Board(market, "shop_south", new Vector3(42.6f, 0f, -6.1f), locs, "South shophouse", new Vector3(40f, 0f, -5.5f));

            // The lot takes the south slot at x 52 that the shophouse loop skipped.
            Vector3 lot = new Vector3(52f, 0f, -11f);
            // Children of the lot are placed with Part, in coordinates local to this node. The
            // bare earth is 9.5 by 8.5, with fencing at the back (local z -4.3) and on both sides
            // (local x ±4.8), leaving the street side open.
            Transform empty = new GameObject("Building Lot").transform;
            empty.SetParent(market, false);
            empty.position = lot;
            Part(empty, "Bare Earth", new Vector3(0f, 0.03f, 0f), new Vector3(9.5f, 0.06f, 8.5f), InkMaterials.Earth * 0.92f);
            Part(empty, "Fence Back", new Vector3(0f, 0.5f, -4.3f), new Vector3(9.6f, 1f, 0.1f), new Color(0.62f, 0.6f, 0.42f));
            Part(empty, "Fence L", new Vector3(-4.8f, 0.5f, 0f), new Vector3(0.1f, 1f, 8.6f), new Color(0.62f, 0.6f, 0.42f));
            Part(empty, "Fence R", new Vector3(4.8f, 0.5f, 0f), new Vector3(0.1f, 1f, 8.6f), new Color(0.62f, 0.6f, 0.42f));

            // Four poles stand at local (±3.6, ±3), each 4.8 high with its centre at 2.4, so each
            // rests on the ground.
            Transform scaffold = new GameObject("Scaffold").transform;
            scaffold.SetParent(empty, false);
            foreach (Vector3 post in new[] { new Vector3(-3.6f, 0f, -3f), new Vector3(3.6f, 0f, -3f), new Vector3(-3.6f, 0f, 3f), new Vector3(3.6f, 0f, 3f) })
            {
                Part(scaffold, "Pole", post + new Vector3(0f, 2.4f, 0f), new Vector3(0.14f, 4.8f, 0.14f), InkMaterials.Wood);
            }
            Part(scaffold, "Timber Pile", new Vector3(-2.5f, 0.3f, 3.6f), new Vector3(3f, 0.6f, 0.8f), InkMaterials.Wood * 1.2f);

            // The walls block is a child of the scaffold, so deactivating the scaffold hides it as
            // well.
            Transform walls = new GameObject("Rising Walls").transform;
            walls.SetParent(scaffold, false);
            Part(walls, "Walls", new Vector3(0f, 1.8f, -0.3f), new Vector3(7f, 3.6f, 5.5f), InkMaterials.Wall);
            // Both the scaffold and the cottage are built inactive; no code here activates them
            // again, and they are handed to the lot board instead.
            scaffold.gameObject.SetActive(false);

            Transform cottage = new GameObject("Cottage").transform;
            cottage.SetParent(empty, false);
            // Building sets a world position, so despite the cottage parent the house lands at lot
            // + (0, 0, -0.5) = (52, 0, -11.5), half a unit back from the lot's centre.
            Building(cottage, "Your Cottage", lot + new Vector3(0f, 0f, -0.5f), new Vector3(7.5f, 3.6f, 6.5f), 0f, true);
            cottage.gameObject.SetActive(false);

            // The board stands at x 55.4, east of the lot, with its work spot just north of the
            // lot toward the street.
            Ancient.Economy.PropertyBoard lotBoard = Board(market, "lot_east", new Vector3(55.4f, 0f, -6.1f),
                locs, "East building lot", new Vector3(52f, 0f, -5.8f));
            lotBoard.Scaffold = scaffold.gameObject;
            lotBoard.ScaffoldWalls = walls;
            lotBoard.Cottage = cottage.gameObject;

            // Trader's mooring: his table, and his junk with its wares, shown only while he is in town.
            Ancient.Economy.TraderTable table = Box(river, "Trader Table", new Vector3(-3.2f, 0.6f, 45.5f),
                new Vector3(2.2f, 0.8f, 1f), InkMaterials.Wood).AddComponent<Ancient.Economy.TraderTable>();
            // The junk's position is never set, so its parts' local coordinates are measured from
            // the river root's origin.
            Transform junk = new GameObject("Southern Junk").transform;
            junk.SetParent(river, false);
            Part(junk, "Hull", new Vector3(6f, 0.1f, 51.5f), new Vector3(10f, 1.1f, 3.4f), InkMaterials.Wood * 0.8f);
            Part(junk, "Mast", new Vector3(6f, 4.5f, 51.5f), new Vector3(0.18f, 8f, 0.18f), InkMaterials.Ink);
            // The sail keeps only its look; the hull and mast keep their colliders.
            Object.DestroyImmediate(Part(junk, "Sail", new Vector3(6f, 5f, 51.2f), new Vector3(4.2f, 5f, 0.06f),
                new Color(0.62f, 0.40f, 0.28f)).GetComponent<Collider>());
            // The wares are children of the junk, not the table, so whatever TraderTable does with
            // PresentWhenInTown applies to them as well.
            Part(junk, "Tea Chest", new Vector3(-3.8f, 1.2f, 45.5f), new Vector3(0.5f, 0.4f, 0.5f), new Color(0.45f, 0.35f, 0.22f));
            Part(junk, "Cloth Bolts", new Vector3(-2.6f, 1.15f, 45.5f), new Vector3(0.8f, 0.3f, 0.4f), new Color(0.55f, 0.6f, 0.68f));
            table.PresentWhenInTown = junk.gameObject;
            locs.Add(new WorldLocation("trader", "Trader's mooring", "Riverside",
                new Vector3(-3f, 0.2f, 44f), 2f));
        }

        /// <summary>A county yamen with a clerks' table, a grievance drum and
        /// the civil service notice board; a Schoolmaster and a Bookshop on the street, a study
        /// desk at the temple.</summary>
        private static void BuildSociety(Transform market, LocationRegistry locs)
        {
            // Yamen.
            Building(market, "County Yamen", new Vector3(34f, 0f, -28f), new Vector3(14f, 6.2f, 10f), -90f, true);
            // The yamen's yaw of -90 puts its front at x 34 - 5.05 = 28.95, on the east edge of
            // this court, which spans x 19 to 29 and z -35 to -21.
            Box(market, "Yamen Court", new Vector3(24f, 0.02f, -28f), new Vector3(10f, 0.04f, 14f), InkMaterials.Stone);
            // The path runs from x 0 to 20 along z -26.5 to -23.5, meeting the court's west side.
            Box(market, "Yamen Path", new Vector3(10f, 0.02f, -25f), new Vector3(20f, 0.04f, 3f), InkMaterials.Stone * 0.97f);
            // The lion pair flanks the approach at z -32.5 and -23.5, either side of the yamen
            // door at z -28.
            foreach (float lz in new float[] { -32.5f, -23.5f })
            {
                Box(market, "Stone Lion Plinth", new Vector3(28.2f, 0.4f, lz), new Vector3(0.9f, 0.8f, 0.9f), InkMaterials.Stone * 0.85f);
                // The sphere primitive keeps its collider. Scaled 0.9 high and centred at 1.25,
                // its bottom sits on the plinth top at 0.8.
                GameObject lion = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                lion.name = "Stone Lion";
                lion.transform.SetParent(market, false);
                lion.transform.position = new Vector3(28.2f, 1.25f, lz);
                lion.transform.localScale = new Vector3(0.7f, 0.9f, 0.6f);
                lion.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(InkMaterials.Stone * 0.75f, 0.35f);
            }

            // Unity's cylinder primitive is 2 high and 1 wide. Rotated 90 about x and scaled 0.3
            // along its own axis, it becomes a disc 1 across and 0.6 thick whose faces point along
            // z.
            GameObject drum = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            drum.name = "Grievance Drum";
            drum.transform.SetParent(market, false);
            drum.transform.position = new Vector3(27.6f, 1.6f, -21.2f);
            drum.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            drum.transform.localScale = new Vector3(1f, 0.3f, 1f);
            drum.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(InkMaterials.Lacquer, 0.35f);
            Box(market, "Drum Frame", new Vector3(27.6f, 1.2f, -21.2f), new Vector3(1.4f, 0.1f, 0.12f),
                InkMaterials.Wood);
            // GrievanceDrum goes on the drum itself, which keeps the primitive's collider.
            drum.AddComponent<Ancient.Crime.GrievanceDrum>();

            // The board's transform is positioned and turned -90, so the Part offsets below are
            // local to it. The posts at local x ±0.9 end up spread along world z, and the plank's
            // local front faces world -x.
            Transform notices = new GameObject("Yamen Notice Board").transform;
            notices.SetParent(market, false);
            notices.position = new Vector3(26.5f, 0f, -25f);
            notices.rotation = Quaternion.Euler(0f, -90f, 0f);
            Part(notices, "Post L", new Vector3(-0.9f, 1f, 0f), new Vector3(0.14f, 2f, 0.14f), InkMaterials.Wood);
            Part(notices, "Post R", new Vector3(0.9f, 1f, 0f), new Vector3(0.14f, 2f, 0.14f), InkMaterials.Wood);
            // ExamBoard sits on the paper plank. The plank and both posts keep their colliders,
            // and only the little roof loses its own.
            Part(notices, "Notices", new Vector3(0f, 1.45f, 0f), new Vector3(1.9f, 1f, 0.08f), InkMaterials.Paper)
                .AddComponent<Ancient.Career.ExamBoard>();
            Object.DestroyImmediate(Part(notices, "Board Roof", new Vector3(0f, 2.05f, 0f),
                new Vector3(2.3f, 0.12f, 0.5f), InkMaterials.Roof).GetComponent<Collider>());

            // The clerks' table where yamen work is taken on.
            Box(market, "Clerks' Table", new Vector3(27.4f, 0.45f, -31f), new Vector3(0.9f, 0.9f, 2.4f), InkMaterials.Lacquer * 0.8f)
                .AddComponent<Ancient.Career.YamenDesk>();
            Box(market, "Brush Stand", new Vector3(27.4f, 1f, -30.4f), new Vector3(0.15f, 0.25f, 0.15f), InkMaterials.Ink);
            Box(market, "Case Files", new Vector3(27.4f, 0.98f, -31.5f), new Vector3(0.4f, 0.16f, 0.6f), InkMaterials.Paper);
            locs.Add(new WorldLocation("yamen", "County yamen", "Market Street",
                new Vector3(25f, 0f, -28f), 2.5f));

            // Lower street: the school bench and the bookshop under its red banner.
            Box(market, "School Desk", new Vector3(-28f, 0.45f, 6.4f), new Vector3(2.4f, 0.9f, 0.8f), InkMaterials.Wood)
                .AddComponent<Ancient.Career.SchoolDesk>();
            // The open book rests on the school desk, whose top is at y 0.9.
            Box(market, "Open Book", new Vector3(-28.4f, 0.93f, 6.4f), new Vector3(0.5f, 0.05f, 0.35f), InkMaterials.Paper);
            Banner(market, new Vector3(-24.4f, 0f, 6.6f), new Color(0.30f, 0.36f, 0.42f));
            locs.Add(new WorldLocation("school", "Schoolmaster's school", "Market Street",
                new Vector3(-28f, 0f, 5.2f), 1.5f));

            Box(market, "Bookshop Counter", new Vector3(28f, 0.5f, 6.4f), new Vector3(2.6f, 1f, 0.8f),
                InkMaterials.Wood).AddComponent<Ancient.Career.BookshopCounter>();
            // Stacks at x 27.1, 27.65, 28.2 and 28.75 alternate between 0.2 and 0.3 high, with
            // colour alternating the same way. Raising the tall ones' centres by 0.05 keeps every
            // bottom at y 1.0, the counter top.
            for (int i = 0; i < 4; i++)
            {
                Box(market, "Book Stack", new Vector3(27.1f + i * 0.55f, 1.1f + (i % 2) * 0.05f, 6.4f),
                    new Vector3(0.4f, 0.2f + (i % 2) * 0.1f, 0.3f),
                    i % 2 == 0 ? new Color(0.35f, 0.4f, 0.5f) : InkMaterials.Paper);
            }
            Banner(market, new Vector3(31.6f, 0f, 6.6f), new Color(0.55f, 0.30f, 0.25f));
            locs.Add(new WorldLocation("bookshop", "Bookshop", "Market Street",
                new Vector3(28f, 0f, 5.2f), 1.5f));

            // A reading desk at the temple — where a day's study is reading the sutras.
            Box(market, "Temple Reading Desk", new Vector3(57.6f, 0.4f, 5.6f), new Vector3(1.2f, 0.8f, 0.7f),
                InkMaterials.Wood).AddComponent<Ancient.Career.StudyDesk>();
            // The scroll lies on the temple reading desk, whose top is at y 0.8.
            Box(market, "Sutra Scroll", new Vector3(57.6f, 0.83f, 5.6f), new Vector3(0.6f, 0.06f, 0.2f), InkMaterials.Paper);
        }

        /// <summary>Odd jobs: the night watch with its hut and gongs, a night market pitch by
        /// lantern light, a tofu workshop, the inn kitchen, a gambling den and a fishing jetty.</summary>
        private static void BuildOddJobs(Transform market, Transform river, LocationRegistry locs)
        {
            // Centred at 1.1 with height 2.2, the hut rests on the ground at the west end, just
            // inside the west gate at x -78.
            Box(market, "Watch Hut", new Vector3(-71f, 1.1f, 6.4f), new Vector3(2.2f, 2.2f, 1.8f), InkMaterials.Wood * 0.85f)
                .AddComponent<Ancient.Economy.WatchHut>();
            // The overhanging roof slab loses its collider; the hut cube below keeps one and
            // carries WatchHut.
            Object.DestroyImmediate(Box(market, "Watch Hut Roof", new Vector3(-71f, 2.35f, 6.3f), new Vector3(2.8f, 0.2f, 2.4f), InkMaterials.Roof).GetComponent<Collider>());
            Box(market, "Watchman's Rattle", new Vector3(-70.2f, 1.2f, 5.45f), new Vector3(0.12f, 0.5f, 0.12f), InkMaterials.Lacquer);
            // The four gongs get indices 0 to 3 in west-to-east order of x (-74, -9.4, 18, 55.5).
            // The dock-lane gong is parented to the riverside root, so it belongs to that
            // district; the others sit under Market Street.
            Gong(market, 0, "west gate", new Vector3(-74f, 0f, -4.9f));
            Gong(river, 1, "dock lane", new Vector3(-9.4f, 0f, 24f));
            Gong(market, 2, "yamen court", new Vector3(18f, 0f, -22.6f));
            Gong(market, 3, "temple gate", new Vector3(55.5f, 0f, -4.9f));

            // The Stall root has no collider of its own, only its parts do. A box is therefore
            // added to the root that carries NightMarketPitch: centred 0.9 up and sized 2.4 by 1.8
            // by 1.0, enclosing the counter and steamers.
            GameObject pitch = Stall(market, "Night Market Pitch", new Vector3(-1f, 0f, -5.4f), new Color(0.55f, 0.28f, 0.20f));
            Part(pitch.transform, "Clay Oven", new Vector3(0.6f, 1.15f, 0f), new Vector3(0.6f, 0.5f, 0.6f), new Color(0.55f, 0.42f, 0.32f));
            BoxCollider nm = pitch.AddComponent<BoxCollider>();
            nm.center = new Vector3(0f, 0.9f, 0f);
            nm.size = new Vector3(2.4f, 1.8f, 1.0f);
            pitch.AddComponent<Ancient.Economy.NightMarketPitch>();
            // Range 6 here and 5 at the gambling den set how far each lantern's glow reaches.
            Lantern(market, new Vector3(-2.3f, 2.1f, -4.8f), 6f);

            Box(market, "Tofu Workshop Counter", new Vector3(-28f, 0.5f, -6.3f), new Vector3(2.4f, 1f, 0.8f), InkMaterials.Wood)
                .AddComponent<Ancient.Economy.TofuMill>();
            // After scaling, the millstone cylinder is 0.44 high (2 × 0.22) and 0.9 across, beside
            // the tofu counter.
            GameObject stone = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            stone.name = "Millstone";
            stone.transform.SetParent(market, false);
            stone.transform.position = new Vector3(-29.8f, 0.45f, -6.4f);
            stone.transform.localScale = new Vector3(0.9f, 0.22f, 0.9f);
            stone.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(InkMaterials.Stone * 0.8f, 0.35f);
            Box(market, "Soy Vat", new Vector3(-26.4f, 0.35f, -6.3f), new Vector3(0.7f, 0.7f, 0.7f), InkMaterials.Wood * 0.8f);
            Banner(market, new Vector3(-24.4f, 0f, -6.6f), new Color(0.85f, 0.83f, 0.74f));

            // The kitchen hatch sits at x -43.6, beside the inn's mat counter at x -40, near the
            // inn's front at z -7.45.
            Box(market, "Inn Kitchen Hatch", new Vector3(-43.6f, 0.5f, -7.1f), new Vector3(1.4f, 1f, 0.6f), InkMaterials.Wood * 0.9f)
                .AddComponent<Ancient.Economy.InnKitchen>();
            Box(market, "Wine Jar", new Vector3(-44.6f, 0.4f, -6.9f), new Vector3(0.5f, 0.8f, 0.5f), new Color(0.5f, 0.36f, 0.25f));

            // The den table stands before south shophouse S0 at x -52, with its banner to the east
            // and a lantern at its west end.
            Box(market, "Gambling Den Table", new Vector3(-52f, 0.5f, -6.3f), new Vector3(2.6f, 1f, 0.9f), InkMaterials.Ink * 1.5f)
                .AddComponent<Ancient.Economy.GamblingDen>();
            Box(market, "Dice Cup", new Vector3(-51.6f, 1.15f, -6.3f), new Vector3(0.25f, 0.3f, 0.25f), InkMaterials.Wood * 1.3f);
            Banner(market, new Vector3(-48.4f, 0f, -6.6f), new Color(0.20f, 0.18f, 0.20f));
            Lantern(market, new Vector3(-53.6f, 2.4f, -6.9f), 5f);

            // The jetty spans z 41.25 to 46.75, so it starts on the bank and reaches 4.75 units
            // over the river bed.
            Box(river, "Fishing Jetty", new Vector3(23f, 0.1f, 44f), new Vector3(1.8f, 0.2f, 5.5f), InkMaterials.Wood);
            for (int i = 0; i < 2; i++)
            {
                Box(river, "Jetty Post", new Vector3(22.2f + i * 1.6f, -0.4f, 46.4f), new Vector3(0.2f, 1.2f, 0.2f), InkMaterials.Ink);
            }
            // FishingSpot goes on the basket near the jetty's far end, while the location spot at
            // z 40.8 is back on the bank.
            Box(river, "Fishing Basket", new Vector3(23f, 0.45f, 46.1f), new Vector3(0.6f, 0.5f, 0.6f),
                new Color(0.66f, 0.58f, 0.38f)).AddComponent<Ancient.Economy.FishingSpot>();
            locs.Add(new WorldLocation("jetty", "Fishing jetty", "Riverside",
                new Vector3(23f, 0f, 40.8f), 1.2f));
        }

        /// <summary>
        /// Builds a 2.2-high post with a disc hung 1.5 up and 0.2 toward +z from it. Index and
        /// PostName are the only GongPost fields set, and the name also goes into the object's
        /// name.
        /// </summary>
        private static void Gong(Transform parent, int index, string name, Vector3 pos)
        {
            Box(parent, "Gong Post", pos + new Vector3(0f, 1.1f, 0f), new Vector3(0.14f, 2.2f, 0.14f), InkMaterials.Wood);
            // The cylinder turned 90 about x, with scale 0.6, 0.04, 0.6, becomes a disc 0.6 across
            // and 0.08 thick, facing along z.
            GameObject gong = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            gong.name = "Watch Gong (" + name + ")";
            gong.transform.SetParent(parent, false);
            gong.transform.position = pos + new Vector3(0f, 1.5f, 0.2f);
            gong.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            gong.transform.localScale = new Vector3(0.6f, 0.04f, 0.6f);
            gong.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(new Color(0.62f, 0.50f, 0.25f), 0.35f);
            Ancient.Economy.GongPost g = gong.AddComponent<Ancient.Economy.GongPost>();
            g.Index = index;
            g.PostName = name;
        }

        /// <summary>
        /// The lamp cube loses its collider, so it never blocks movement. Its point light is
        /// parented with worldPositionStays false and shines from the lamp's centre.
        /// </summary>
        private static void Lantern(Transform parent, Vector3 pos, float range)
        {
            GameObject lamp = Box(parent, "Red Lantern", pos, new Vector3(0.35f, 0.45f, 0.35f), new Color(0.75f, 0.25f, 0.15f));
            Object.DestroyImmediate(lamp.GetComponent<Collider>());
            Light light = new GameObject("Lantern Glow").AddComponent<Light>();
            light.transform.SetParent(lamp.transform, false);
            light.type = LightType.Point;
            light.range = range;
            light.intensity = 1.4f;
            light.color = new Color(1f, 0.6f, 0.3f);
        }

        private static Ancient.Economy.PropertyBoard Board(Transform parent, string id, Vector3 pos, LocationRegistry locs, string name, Vector3 workSpot)
        {
            // The sign group sits at pos and is not rotated, so the plank faces along z.
            Transform board = new GameObject("Board: " + name).transform;
            board.SetParent(parent, false);
            board.position = pos;
            Part(board, "Post", new Vector3(0f, 0.8f, 0f), new Vector3(0.12f, 1.6f, 0.12f), InkMaterials.Wood);
            GameObject front = Part(board, "Plank", new Vector3(0f, 1.35f, 0f), new Vector3(1.1f, 0.6f, 0.08f), InkMaterials.Wood * 1.25f);
            // The slip spans local z 0 to 0.06 against the plank's -0.04 to 0.04, so it shows 0.02
            // in front on the +z side. With its collider removed, the plank is the solid part and
            // carries PropertyBoard.
            GameObject slip = Part(board, "For Sale Slip", new Vector3(0f, 1.35f, 0.03f),
                new Vector3(0.5f, 0.45f, 0.06f), new Color(0.9f, 0.4f, 0.3f));
            Object.DestroyImmediate(slip.GetComponent<Collider>());
            Ancient.Economy.PropertyBoard pb = front.AddComponent<Ancient.Economy.PropertyBoard>();
            pb.PropertyId = id;
            pb.ForSaleSlip = slip;
            // The location uses the same id as PropertyId. The board is returned so callers can
            // attach more to it, as the east lot does.
            locs.Add(new WorldLocation(id, name, "Market Street", workSpot, 1.5f));
            return pb;
        }

        /// <summary>One plot: a trigger over the field, its crop rows, and a stake with a small
        /// flag that starts hidden.</summary>
        private static void Paddy(Transform fields, int index, Vector3 centre, float width, float depth)
        {
            // The plot object sits at the plot's centre and owns a trigger 0.3 high covering the
            // full width and depth, so the visible paddy cube needs no collider.
            GameObject plot = new GameObject(string.Format("Paddy {0}", index));
            plot.transform.SetParent(fields, false);
            plot.transform.position = centre;
            BoxCollider tc = plot.AddComponent<BoxCollider>();
            tc.isTrigger = true;
            tc.center = new Vector3(0f, 0.15f, 0f);
            tc.size = new Vector3(width, 0.3f, depth);

            Transform crop = new GameObject("Crop").transform;
            crop.SetParent(plot.transform, false);
            // Index and CropRoot are assigned before BuildRows is called with the plot's size.
            Ancient.Economy.PaddyField field = plot.AddComponent<Ancient.Economy.PaddyField>();
            field.Index = index;
            field.CropRoot = crop;
            field.BuildRows(width, depth);

            // The stake stands 0.6 in from the plot's +x edge and 0.4 in from its +z edge, at
            // local (8.4, 0.6, 6.6) for an 18 by 14 plot. The flag hangs 0.25 further out in x,
            // just below the stake's top at 1.2.
            Part(plot.transform, "Stake", new Vector3(width / 2f - 0.6f, 0.6f, depth / 2f - 0.4f), new Vector3(0.1f, 1.2f, 0.1f), InkMaterials.Wood);
            GameObject flag = Part(plot.transform, "Flag", new Vector3(width / 2f - 0.35f, 1.05f, depth / 2f - 0.4f), new Vector3(0.45f, 0.3f, 0.03f), InkMaterials.Lacquer);
            // Hiding goes through the renderer, not SetActive, so the flag object itself stays
            // active.
            Object.DestroyImmediate(flag.GetComponent<Collider>());
            field.Flag = flag.GetComponent<Renderer>();
            field.Flag.enabled = false;
        }

        /// <summary>
        /// Creates a cube that keeps its primitive BoxCollider, parents it, then sets a world
        /// position. The size is applied as local scale, so under a scaled parent the rendered size
        /// would differ. Callers that want pure decoration remove the collider themselves.
        /// </summary>
        private static GameObject Box(Transform parent, string name, Vector3 pos, Vector3 size, Color c)
        {
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = name;
            o.transform.SetParent(parent, false);
            o.transform.position = pos;
            o.transform.localScale = size;
            o.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(c, 0.35f);
            return o;
        }

        /// <summary>
        /// Unlike Box and Part, a roof gets a MeshFilter and MeshRenderer but no collider. basePos
        /// and yaw are world values. Building, Stall and Boat pass zero and then overwrite
        /// localPosition (Building and Stall also localRotation) to seat the roof on their own
        /// transform. With no colour given, it uses InkMaterials.Roof.
        /// </summary>
        private static GameObject Roof(Transform parent, Vector3 basePos, Vector3 size, float yaw, bool hip = false, Color? color = null)
        {
            GameObject o = new GameObject(hip ? "Hip Roof" : "Roof");
            o.transform.SetParent(parent, false);
            o.transform.position = basePos;
            o.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            o.transform.localScale = size;
            o.AddComponent<MeshFilter>().sharedMesh = hip ? MeshFactory.HipRoof() : MeshFactory.GableRoof();
            MeshRenderer mr = o.AddComponent<MeshRenderer>();
            mr.sharedMaterial = InkMaterials.Get(color ?? InkMaterials.Roof, 0.6f);
            return o;
        }

        internal static void Building(Transform parent, string name, Vector3 pos, Vector3 size, float yaw, bool redPillars)
        {
            // A building's front is its local +z side, and the pillars, beam, door and windows go
            // only there. Yaw therefore decides which way it faces: 0 faces +z, 180 faces -z, 90
            // faces +x.
            Transform b = new GameObject(name).transform;
            b.SetParent(parent, false);
            b.position = pos;
            b.rotation = Quaternion.Euler(0f, yaw, 0f);

            // The plinth extends 0.2 beyond the walls on every side and is 0.3 high.
            Part(b, "Plinth", new Vector3(0f, 0.15f, 0f), new Vector3(size.x + 0.4f, 0.3f, size.z + 0.4f), InkMaterials.Stone);
            Part(b, "Walls", new Vector3(0f, size.y / 2f, 0f), new Vector3(size.x, size.y, size.z), InkMaterials.Wall);

            Color pillarColor = redPillars ? InkMaterials.Lacquer : InkMaterials.Wood;
            // hx and hz sit 0.05 outside the wall faces, so front parts stand proud of the wall.
            // The four pillars at ±hx and ±hx/3 are evenly spaced: -4.55, -1.52, 1.52 and 4.55 for
            // a 9-wide house.
            float hx = size.x / 2f + 0.05f;
            float hz = size.z / 2f + 0.05f;
            foreach (float px in new[] { -hx, -hx / 3f, hx / 3f, hx })
            {
                Part(b, "Pillar", new Vector3(px, size.y / 2f, hz), new Vector3(0.28f, size.y, 0.28f), pillarColor);
            }

            Part(b, "Beam", new Vector3(0f, size.y - 0.2f, hz + 0.02f), new Vector3(size.x + 0.3f, 0.3f, 0.3f), InkMaterials.Wood);

            Part(b, "Door", new Vector3(0f, 1.1f, hz), new Vector3(1.6f, 2.2f, 0.12f), InkMaterials.Ink * 1.6f);
            // Windows sit a quarter of the width plus 0.4 either side of centre, at 55% of the
            // wall height.
            Part(b, "Window L", new Vector3(-size.x * 0.25f - 0.4f, size.y * 0.55f, hz), new Vector3(1.4f, 0.9f, 0.1f), InkMaterials.Wood);
            Part(b, "Window R", new Vector3(size.x * 0.25f + 0.4f, size.y * 0.55f, hz), new Vector3(1.4f, 0.9f, 0.1f), InkMaterials.Wood);

            // The roof is built at the world origin, then moved onto the wall tops with the
            // building's own rotation. It overhangs 0.8 on each side and 1.2 front and back, and
            // its height scale is half the wall height plus 1.2.
            GameObject roofObj = Roof(b, Vector3.zero, new Vector3(size.x + 1.6f, size.y * 0.5f + 1.2f, size.z + 2.4f), 0f);
            roofObj.transform.localPosition = new Vector3(0f, size.y, 0f);
            roofObj.transform.localRotation = Quaternion.identity;

            // The ridge bar sits at wall height plus the roof's y scale: 4 + 3.2 = 7.2 for 4-high
            // walls.
            Part(b, "Ridge", new Vector3(0f, size.y + size.y * 0.5f + 1.2f, 0f), new Vector3(size.x + 1.9f, 0.25f, 0.35f), InkMaterials.Ink);
        }

        /// <summary>
        /// Same as Box, except the position is local to root, so the part follows root's position
        /// and rotation.
        /// </summary>
        private static GameObject Part(Transform root, string name, Vector3 localPos, Vector3 size, Color c)
        {
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = name;
            o.transform.SetParent(root, false);
            o.transform.localPosition = localPos;
            o.transform.localScale = size;
            o.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(c, 0.35f);
            return o;
        }

        private static GameObject Stall(Transform parent, string name, Vector3 pos, Color cloth)
        {
            // The stall root sits at pos with no collider. Its counter is 0.9 high, with two
            // stacked steamers on its -x side, two poles at the back and a gable awning in the
            // cloth colour at 2.3.
            GameObject s = new GameObject(name);
            s.transform.SetParent(parent, false);
            s.transform.position = pos;

            Part(s.transform, "Counter", new Vector3(0f, 0.45f, 0f), new Vector3(2.4f, 0.9f, 0.9f), InkMaterials.Wood);
            Part(s.transform, "Steamer", new Vector3(-0.5f, 1.05f, 0f), new Vector3(0.6f, 0.3f, 0.6f), new Color(0.7f, 0.6f, 0.42f));
            Part(s.transform, "Steamer 2", new Vector3(-0.5f, 1.32f, 0f), new Vector3(0.58f, 0.24f, 0.58f), new Color(0.7f, 0.6f, 0.42f));

            foreach (float px in new[] { -1.2f, 1.2f })
            {
                Part(s.transform, "Pole", new Vector3(px, 1.2f, -0.4f), new Vector3(0.08f, 2.4f, 0.08f), InkMaterials.Wood);
            }

            GameObject awn = Roof(s.transform, Vector3.zero, new Vector3(3.2f, 0.5f, 2.2f), 0f, false, cloth);
            awn.transform.localPosition = new Vector3(0f, 2.3f, -0.2f);
            awn.transform.localRotation = Quaternion.identity;
            return s;
        }

        private static void Banner(Transform parent, Vector3 pos, Color c)
        {
            // The pole is 5 high from pos, and the cloth hangs 0.45 toward +z near its top. The
            // cloth loses its collider, so only the pole blocks.
            Box(parent, "Banner Pole", pos + new Vector3(0f, 2.5f, 0f), new Vector3(0.1f, 5f, 0.1f), InkMaterials.Wood);
            GameObject cloth = Box(parent, "Banner", pos + new Vector3(0f, 3.6f, 0.45f),
                new Vector3(0.05f, 2f, 0.8f), c);
            Object.DestroyImmediate(cloth.GetComponent<Collider>());
        }

        private static void Temple(Transform parent, Vector3 pos)
        {
            Transform t = new GameObject("Temple of Clear Light").transform;
            t.SetParent(parent, false);
            t.position = pos;

            // The terrace is 10 by 16 and 0.8 high, and the hall is offset 1 toward +x, so its
            // west face is at local x -2.5.
            Part(t, "Terrace", new Vector3(0f, 0.4f, 0f), new Vector3(10f, 0.8f, 16f), InkMaterials.Stone);
            Part(t, "Hall", new Vector3(1f, 3.3f, 0f), new Vector3(7f, 5f, 12f), InkMaterials.Wall);

            for (int i = -2; i <= 2; i++)
            {
                // Five red pillars, at z -5.6 to 5.6 in steps of 2.8, stand just outside the
                // hall's west face, on the street side.
                Part(t, "Red Pillar", new Vector3(-2.7f, 3.3f, i * 2.8f), new Vector3(0.4f, 5f, 0.4f), InkMaterials.Lacquer);
            }

            // Turned 90, the hip roof's x scale of 14 runs along world z over the 12-long hall. It
            // is raised to 5.8, the hall's top.
            GameObject roof = Roof(t, Vector3.zero, new Vector3(14f, 4.5f, 10.5f), 90f, true);
            roof.transform.localPosition = new Vector3(1f, 5.8f, 0f);

            Part(t, "Incense Burner", new Vector3(-5.6f, 1.1f, 2.5f), new Vector3(0.8f, 0.8f, 0.8f), InkMaterials.Ink * 2f);
        }

        private static void Wall(Transform parent, float x)
        {
            float gateW = 6f;
            // Two 80-long segments centred at z ±43 span z 3 to 83 and -83 to -3, leaving a 6-wide
            // gate around z 0.
            Box(parent, "Town Wall", new Vector3(x, 3f, gateW / 2f + 40f), new Vector3(3f, 6f, 80f), InkMaterials.Stone * 0.9f);
            Box(parent, "Town Wall", new Vector3(x, 3f, -gateW / 2f - 40f), new Vector3(3f, 6f, 80f), InkMaterials.Stone * 0.9f);
            // The lintel is 7 wide, overlapping each segment by 0.5. It spans y 4.4 to 6, so the
            // gate's clearance is 4.4 and its top meets the wall tops and the tower roof's base.
            Box(parent, "Gate Lintel", new Vector3(x, 5.2f, 0f), new Vector3(3.2f, 1.6f, gateW + 1f), InkMaterials.Stone * 0.85f);
            GameObject tower = Roof(parent, new Vector3(x, 6f, 0f), new Vector3(5f, 2.8f, 9f), 90f);
            tower.name = "Gate Tower Roof";
        }

        private static void Willow(Transform parent, Vector3 pos)
        {
            Transform wt = new GameObject("Willow").transform;
            wt.SetParent(parent, false);
            wt.position = pos;

            // The trunk cylinder is 4 high (2 × 2), resting on the ground and tilted 6 degrees
            // about z. It keeps its collider while the fronds lose theirs.
            GameObject trunk = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            trunk.transform.SetParent(wt, false);
            trunk.transform.localPosition = new Vector3(0f, 2f, 0f);
            trunk.transform.localScale = new Vector3(0.45f, 2f, 0.45f);
            trunk.transform.localRotation = Quaternion.Euler(0f, 0f, 6f);
            trunk.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(InkMaterials.Ink * 2.4f, 0.35f);

            // Seeding from the position makes the frond jitter depend only on where the tree
            // stands, so the same spot gives the same tree on every call.
            System.Random rnd = new System.Random(pos.GetHashCode());
            for (int i = 0; i < 6; i++)
            {
                GameObject fronds = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Object.DestroyImmediate(fronds.GetComponent<Collider>());
                fronds.transform.SetParent(wt, false);
                // Six fronds go round at 60-degree steps plus up to 30 more, 1.3 out from the
                // trunk and 3.3 to 4.1 up. Alternate fronds are 15% darker.
                float angle = i * 60f + (float)rnd.NextDouble() * 30f;
                Vector3 offset = Quaternion.Euler(0f, angle, 0f) * new Vector3(1.3f, 0f, 0f);
                fronds.transform.localPosition = offset + new Vector3(0f, 3.3f + (float)rnd.NextDouble() * 0.8f, 0f);
                fronds.transform.localScale = new Vector3(1.6f, 3.4f, 1.6f);
                fronds.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(i % 2 == 0 ? InkMaterials.Willow : InkMaterials.Willow * 0.85f, 0.8f);
            }
        }

        private static void Boat(Transform parent, Vector3 pos)
        {
            // The barge root sits at pos, with a 12-long hull, a gable cabin 2.5 toward +x and a
            // 6-high mast at -2. Only the hull and mast have colliders, since Roof adds none.
            Transform b = new GameObject("Grain Barge").transform;
            b.SetParent(parent, false);
            b.position = pos;

            Part(b, "Hull", new Vector3(0f, 0.3f, 0f), new Vector3(12f, 0.8f, 3f), InkMaterials.Wood);
            GameObject cab = Roof(b, Vector3.zero, new Vector3(4f, 1.4f, 3.2f), 0f, false, new Color(0.55f, 0.48f, 0.35f));
            cab.transform.localPosition = new Vector3(2.5f, 0.7f, 0f);
            Part(b, "Mast", new Vector3(-2f, 3.5f, 0f), new Vector3(0.15f, 6f, 0.15f), InkMaterials.Ink);
        }

        private static void Mountains(Transform parent)
        {
            // A fixed seed of 7 makes the range identical every run. Draws are consumed in order,
            // so changing any count or adding a draw reshuffles every later peak.
            System.Random rnd = new System.Random(7);

            Color[] palette = { new Color(0.36f, 0.38f, 0.40f), new Color(0.5f, 0.52f, 0.53f), new Color(0.64f, 0.65f, 0.64f) };
            float[] bases = { 170f, 210f, 250f };

            // Three layers of 9, 11 and 13 peaks, 33 in all, each farther and paler than the last:
            // bases 170, 210 and 250 plus up to 25, with colours from darker grey to lighter.
            for (int layer = 0; layer < 3; layer++)
            {
                int count = 9 + layer * 2;
                for (int i = 0; i < count; i++)
                {
                    // Peaks spread evenly over yaw -95 to 95, with up to ±6 of jitter. Yaw 0 turns
                    // (0, 0, dist) to due +z and ±90 to ±x, so the range arcs round the north,
                    // just past east and west. count - 1 is at least 8, so the division never
                    // divides by zero.
                    float angle = Mathf.Lerp(-95f, 95f, i / (count - 1f)) + (float)(rnd.NextDouble() - 0.5) * 12f;
                    float dist = bases[layer] + (float)rnd.NextDouble() * 25f;
                    Vector3 pos = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, dist);

                    GameObject peak = new GameObject("Mountain");
                    peak.transform.SetParent(parent, false);
                    // Each peak is sunk 3 below ground level and takes the hip-roof mesh as its
                    // shape, with no collider.
                    peak.transform.position = pos + new Vector3(0f, -3f, 0f);
                    // Height is 18 plus up to 22, 36 or 50 by layer, so the farthest layer can
                    // reach 68.
                    float height = 18f + (float)rnd.NextDouble() * (22f + layer * 14f);
                    peak.transform.localScale = new Vector3(90f + (float)rnd.NextDouble() * 70f, height, 40f + (float)rnd.NextDouble() * 20f);
                    peak.transform.rotation = Quaternion.Euler(0f, angle + 90f + (float)(rnd.NextDouble() - 0.5) * 20f, 0f);
                    peak.AddComponent<MeshFilter>().sharedMesh = MeshFactory.HipRoof();
                    peak.AddComponent<MeshRenderer>().sharedMaterial = InkMaterials.Get(palette[layer], 1f);
                }
            }
        }
    }
}
