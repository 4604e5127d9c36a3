using System;
using System.Collections;
using System.Collections.Generic;
using Ancient.Career;
using Ancient.Crime;
using Ancient.Dialogue;
using Ancient.Economy;
using Ancient.Enemies;
using Ancient.NPC;
using Ancient.Player;
using Ancient.Rendering;
using Ancient.Society;
using Ancient.UI;
using Ancient.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Ancient.Core
{
    /// <summary>
    /// The one object that owns a life: it builds the town, the player and the directors once,
    /// then starts, saves, loads and ends lives, runs the clock and hands the hours and days to
    /// the rest of the game. Everything else reaches the world through it.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        /// <summary>The running game. Set in Awake; null only before the bootstrap has run.</summary>
        public static GameManager Instance { get; private set; }

        // ---------------- the life ----------------

        /// <summary>The calendar. A default clock exists on the title screen too, because
        /// props in the town read the hour every few frames.</summary>
        public GameClock Clock { get; private set; }
        /// <summary>The player's purse.</summary>
        public Wallet Wallet { get; private set; }
        /// <summary>Hunger, energy and health; its Died event ends the life.</summary>
        public Needs Needs { get; private set; }
        /// <summary>Counts for the death screen; not saved.</summary>
        public LifeStats Stats { get; private set; }
        /// <summary>Seeds the townsfolk and every daily roll, so a load only needs this number
        /// to rebuild the same town.</summary>
        public int WorldSeed { get; private set; }
        /// <summary>The named townsfolk, rebuilt from the seed for every life.</summary>
        public NPCRegistry Npcs { get; private set; }
        /// <summary>What the townsfolk think of the player.</summary>
        public SocialWeb Social { get; private set; }
        /// <summary>Land, buildings, hands, stores and the bank account; null before the first life.</summary>
        public Estate Estate { get; private set; }
        /// <summary>Cases, evidence, warrants and the player's record.</summary>
        public CrimeState Crimes { get; private set; }
        /// <summary>Feuds, plots and the bodyguard.</summary>
        public EnemyState Enemies { get; private set; }
        /// <summary>Learning, degrees and office.</summary>
        public CareerState Career { get; private set; }

        // ---------------- the world and its directors ----------------

        /// <summary>Spawns walking bodies for the townsfolk near the player.</summary>
        public NPCBubble Bubble { get; private set; }
        /// <summary>Watches for crimes, arrests and runs the trials.</summary>
        public LawDirector Law { get; private set; }
        /// <summary>Ambushes, night attacks and the bodyguard at your shoulder.</summary>
        public EnemyDirector Foes { get; private set; }
        /// <summary>The one conversation at a time.</summary>
        public Talk Talk { get; private set; }
        /// <summary>The town survey the M key opens.</summary>
        public MapView Map { get; private set; }
        /// <summary>What the player is looking at and can use.</summary>
        public PlayerInteractor Interactor { get; private set; }
        /// <summary>The player's legs and eyes.</summary>
        public FirstPersonController Controller { get; private set; }
        /// <summary>The player's body, at the feet.</summary>
        public Transform PlayerTransform { get; private set; }
        /// <summary>The player's eye, with the ink-wash pass on it.</summary>
        public UnityEngine.Camera Camera { get; private set; }
        /// <summary>Turns the town's districts on and off around the player.</summary>
        public DistrictStreamer Streamer { get; private set; }
        /// <summary>Every named place in the town, filled by the town builder.</summary>
        public LocationRegistry Locations { get; private set; }

        // ---------------- screen state, as the HUD reads it ----------------

        /// <summary>Title until a life begins; Sleeping while time is skipped behind the black-out.</summary>
        public GameState State { get; private set; }
        /// <summary>A life is on and the player has the controls.</summary>
        public bool IsPlaying => State == GameState.Playing;
        /// <summary>Black-out over the screen, 0 (clear) to 1 (black), while time is skipped.</summary>
        public float Fade { get; private set; }
        /// <summary>The open page; the HUD calls it on every layout pass so pages show live state.</summary>
        public Func<Menu> MenuBuilder { get; private set; }
        /// <summary>A modal page (a trial, a knife in the dark) that Close and Esc cannot dismiss.</summary>
        public bool ModalOpen { get; private set; }
        /// <summary>The map is up, with no page over it.</summary>
        public bool MapOpen { get; private set; }
        /// <summary>Anything that holds the player still: a page, the map or a conversation.
        /// The clock stands still while it is true.</summary>
        public bool MenuOpen => MenuBuilder != null || MapOpen || _talking;
        /// <summary>A rice sack on the shoulder: slower legs and a heavier toll.</summary>
        public bool CarryingSack { get; private set; }
        /// <summary>What ended the life, for "You died of …".</summary>
        public string DeathCause { get; private set; }
        /// <summary>What the hired hands did while PassTime ran, or null if nothing.</summary>
        public string LastPassNote { get; private set; }
        /// <summary>A worker's NPC id whose job picker opens once the conversation has closed;
        /// -1 for none (0 is a real id).</summary>
        public int PendingJobPick { get; set; } = -1;

        /// <summary>The counting-house master, whom the bank's goodwill belongs to.</summary>
        public NPCRecord Banker => Npcs?.All.Find(r => r.Role == NpcRole.Banker);

        private HUD _hud;
        private bool _talking;
        private bool _inputLocked;
        private System.Random _rng = new System.Random();
        /// <summary>Bumped by every new or loaded life, so a time skip begun in an older life
        /// stops instead of finishing in the new one.</summary>
        private int _life;
        // Porter work done while PassTime runs, for LastPassNote.
        private bool _passing;
        private int _passSacks, _passPay;
        /// <summary>Day news gathered while the clock ran; shown as one notice on the next
        /// frame, so a long skip does not stack a box per day.</summary>
        private readonly List<string> _news = new List<string>();

        private const float FadeSeconds = 0.6f;

        /// <summary>
        /// There is no scene: the game makes its own manager before anything else runs, so the
        /// player (and the engine) starts it with nothing else.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            if (Instance) return;
            new GameObject("GameManager").AddComponent<GameManager>();
        }

        /// <summary>Builds the town, the player and every director once; lives come and go on top
        /// of them.</summary>
        private void Awake()
        {
            Instance = this;
            Locations = new LocationRegistry();

            // The player: the transform stands at the feet, as the NPC bodies do, and the eyes
            // sit on a pivot so pitch never tilts the walk.
            var player = new GameObject("Player");
            var cc = player.AddComponent<CharacterController>();
            cc.height = 1.8f;
            cc.center = new Vector3(0f, 0.9f, 0f);
            Controller = player.AddComponent<FirstPersonController>();
            PlayerTransform = player.transform;
            var pivot = new GameObject("Camera Pivot").transform;
            pivot.SetParent(PlayerTransform, false);
            pivot.localPosition = new Vector3(0f, 1.6f, 0f);
            Controller.CameraPivot = pivot;
            var eye = new GameObject("Camera");
            eye.transform.SetParent(pivot, false);
            Camera = eye.AddComponent<UnityEngine.Camera>();
            eye.AddComponent<InkWashRenderer>();
            Interactor = player.AddComponent<PlayerInteractor>();
            Interactor.Game = this;
            Interactor.Cam = Camera;
            Controller.Teleport(TownBuilder.PlayerStart, TownBuilder.PlayerStartYaw);

            Streamer = gameObject.AddComponent<DistrictStreamer>();
            Streamer.Player = PlayerTransform;
            TownBuilder.Build(new GameObject("Town").transform, Streamer, Locations);

            // The bubble and the law get objects of their own: bodies and evidence are parented
            // under them.
            Bubble = new GameObject("NPCs").AddComponent<NPCBubble>();
            Bubble.Locations = Locations;
            Bubble.Player = PlayerTransform;
            Law = new GameObject("Law").AddComponent<LawDirector>();
            Law.Game = this;
            Foes = gameObject.AddComponent<EnemyDirector>();
            Foes.Game = this;
            Talk = gameObject.AddComponent<Talk>();
            Talk.Game = this;
            Map = gameObject.AddComponent<MapView>();
            Map.Game = this;
            _hud = gameObject.AddComponent<HUD>();
            _hud.Game = this;

            Clock = new GameClock();
            Wallet = new Wallet(0);
            Needs = new Needs();
            Stats = new LifeStats();
        }

        /// <summary>Wakes the language model early, since loading it can take minutes.</summary>
        private void Start()
        {
            Talk.WarmUp();
        }

        // ======================================================================
        // Lives and saves
        // ======================================================================

        /// <summary>Begins a new life in the slot in use.</summary>
        public void StartNewLife() => StartNewLife(SaveSystem.CurrentSlot);

        /// <summary>A fresh town from a new seed: 10 wen, dawn of day 0, a fresh estate.</summary>
        public void StartNewLife(int slot)
        {
            SaveSystem.CurrentSlot = slot;
            Begin(new System.Random().Next(1, 1000000), new GameClock(), Balance.StartCoins, null, null, null, null, null);
            Controller.Teleport(TownBuilder.PlayerStart, TownBuilder.PlayerStartYaw);
        }

        /// <summary>Reloads the life in the slot in use (F9).</summary>
        public void ContinueLife() => ContinueLife(SaveSystem.CurrentSlot);

        /// <summary>Restores everything the save holds, then wires the restored objects back in.</summary>
        public void ContinueLife(int slot)
        {
            SaveData d = SaveSystem.Read(slot);
            if (d == null) { Toast("That life cannot be read.", 5f); return; }
            SaveSystem.CurrentSlot = slot;
            Begin(d.WorldSeed, new GameClock(d.TotalMinutes), d.Coins, d.Estate, d.Social, d.Career, d.Crime, d.Enemies);
            Needs.Satiety = d.Satiety;
            Needs.Energy = d.Energy;
            Needs.Health = d.Health;
            Needs.Sick = d.Sick;
            Needs.SickHoursLeft = d.SickHoursLeft;
            SetCarryingSack(d.CarryingSack);
            Controller.Teleport(d.PlayerPosition, d.PlayerYaw);
            // The schedule has already placed everyone; the save only overrides those it knows
            // somewhere real (the dead and jailed stay nowhere).
            int day = Clock.DayIndex;
            foreach (var n in d.Npcs)
            {
                NPCRecord r = Npcs.Get(n.Id);
                if (r != null && !r.Away(day) && Locations.Has(n.Location)) r.CurrentLocation = n.Location;
            }
        }

        /// <summary>
        /// Everything a new and a loaded life share: fresh objects for the life, the hooks they
        /// need, and the directors re-read against them. Null state means "start afresh".
        /// </summary>
        private void Begin(int seed, GameClock clock, int coins, Estate estate, SocialState social,
                           CareerState career, CrimeState crimes, EnemyState enemies)
        {
            _life++;
            CloseAll();
            _news.Clear();
            PendingJobPick = -1;
            LastPassNote = null;
            DeathCause = null;
            SetCarryingSack(false);

            WorldSeed = seed;
            _rng = new System.Random(seed);
            Clock = clock;
            Clock.HourPassed += OnHour;
            Wallet = new Wallet(coins);
            Needs = new Needs();
            Needs.Died += Die;
            Stats = new LifeStats();
            Npcs = new NPCRegistry(Locations, seed);
            Npcs.Populate();
            Social = new SocialWeb(Npcs, seed, social);
            if (estate == null)
            {
                // The shopkeepers own the land and the shophouses; their names let a landlord's
                // grudge find its way into a real mind.
                var landlords = Npcs.All.FindAll(r => r.Role == NpcRole.Shopkeeper).ConvertAll(r => r.Name);
                estate = Estate.CreateNew(landlords);
            }
            else estate.AfterLoad();
            Estate = estate;
            Estate.OnSocial = OnEstateSocial;
            Crimes = crimes ?? new CrimeState();
            Enemies = enemies ?? new EnemyState();
            Enemies.AfterLoad();
            Career = career ?? new CareerState();

            // Bodies hold the old records, so they go; the bubble respawns from the new registry.
            Bubble.Registry = Npcs;
            Bubble.DespawnAll();
            Law.ClearViews();
            Law.Setup();
            Foes.Setup();
            RefreshWorkers();
            State = GameState.Playing;
        }

        /// <summary>Writes the life to its slot. <paramref name="announce"/> tells the player.</summary>
        public void SaveGame(bool announce)
        {
            // There is no life to write on the title screen, and a dead one must stay deleted.
            if (State == GameState.Title || State == GameState.GameOver) return;
            var d = new SaveData
            {
                WorldSeed = WorldSeed,
                TotalMinutes = Clock.TotalMinutes,
                Coins = Wallet.Coins,
                Satiety = Needs.Satiety,
                Energy = Needs.Energy,
                Health = Needs.Health,
                Sick = Needs.Sick,
                SickHoursLeft = Needs.SickHoursLeft,
                CarryingSack = CarryingSack,
                PlayerPosition = PlayerTransform.position,
                PlayerYaw = Controller.Yaw,
                Estate = Estate,
                Social = Social.State,
                Career = Career,
                Crime = Crimes,
                Enemies = Enemies,
            };
            foreach (var r in Npcs.All) d.Npcs.Add(new NpcSave { Id = r.Id, Location = r.CurrentLocation });
            SaveSystem.Write(d);
            if (announce) Toast($"Saved in slot {SaveSystem.CurrentSlot + 1}.", 3f);
        }

        /// <summary>Saves a living life and goes back to the title screen.</summary>
        public void ReturnToTitle()
        {
            SaveGame(false);
            _life++;
            CloseAll();
            State = GameState.Title;
        }

        /// <summary>Drops every page, the map, the conversation and the black-out: a life is
        /// starting or ending.</summary>
        private void CloseAll()
        {
            if (Talk.Active) Talk.End();
            _talking = false;
            ModalOpen = false;
            MenuBuilder = null;
            MapOpen = false;
            Fade = 0f;
        }

        /// <summary>Ends the life for good: the death screen, and the save is deleted.</summary>
        public void Kill(string cause) => Die(cause);

        private void Die(string cause)
        {
            if (State == GameState.GameOver || State == GameState.Title) return;
            // A fight or a trial still open is dropped: nothing may run once the game is over.
            CloseAll();
            DeathCause = cause;
            State = GameState.GameOver;
            SaveSystem.Delete();
        }

        // ======================================================================
        // Menus, talk, map
        // ======================================================================

        /// <summary>Shows a notice at the foot of the screen.</summary>
        public void Toast(string msg, float seconds = 4f) => _hud.ShowToast(msg, seconds);

        /// <summary>Opens (or replaces) the page. A modal page cannot be replaced.</summary>
        public void OpenMenu(Func<Menu> builder)
        {
            if (ModalOpen) return;
            MapOpen = false;
            MenuBuilder = builder;
        }

        /// <summary>Closes the page or the map, but never a modal one.</summary>
        public void CloseMenu()
        {
            if (ModalOpen) return;
            MenuBuilder = null;
            MapOpen = false;
        }

        /// <summary>A page that only its own buttons can close.</summary>
        public void OpenModal(Func<Menu> builder)
        {
            MapOpen = false;
            MenuBuilder = builder;
            ModalOpen = true;
        }

        /// <summary>The modal page's own way out.</summary>
        public void CloseModal()
        {
            ModalOpen = false;
            MenuBuilder = null;
            MapOpen = false;
        }

        /// <summary>Talk.Begin calls this: a conversation holds the player like a page.</summary>
        public void OpenTalk()
        {
            _talking = true;
            MapOpen = false;
        }

        /// <summary>Talk.End calls this. A pending job pick opens on the next frame, so the
        /// closing talk is not replaced by a page in the same breath.</summary>
        public void CloseTalk() => _talking = false;

        /// <summary>The town survey. The menu builder stays empty so the HUD draws the map.</summary>
        public void OpenMap()
        {
            if (ModalOpen) return;
            MenuBuilder = null;
            MapOpen = true;
            Map.Prepare();
        }

        /// <summary>Shoulders or puts down the sack; it slows the walk.</summary>
        public void SetCarryingSack(bool on)
        {
            CarryingSack = on;
            Controller.SpeedMultiplier = on ? Balance.CarrySpeedMultiplier : 1f;
        }

        // ======================================================================
        // The frame: keys, the clock and needs
        // ======================================================================

        private void Update()
        {
            if (State == GameState.Playing)
            {
                Keys();
                if (PendingJobPick >= 0 && !_talking && !ModalOpen) OfferJobPick();
                // Time stands still while anything holds the player.
                if (State == GameState.Playing && !MenuOpen)
                {
                    float minutes = Time.deltaTime * Balance.GameMinutesPerRealSecond;
                    Needs.Tick(minutes / 60f, CurrentExertion());
                    if (State == GameState.Playing) Clock.Advance(minutes);
                }
            }
            ShowNews();
            // Written only on a change, so a harness that locks the controller itself keeps it.
            bool locked = State != GameState.Playing || MenuOpen;
            if (locked != _inputLocked)
            {
                _inputLocked = locked;
                Controller.InputLocked = locked;
                if (locked) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            }
        }

        /// <summary>How hard the body works this frame: the sack, then the legs.</summary>
        private Exertion CurrentExertion()
        {
            if (CarryingSack) return Exertion.Carrying;
            if (Controller.IsRunning) return Exertion.Running;
            return Controller.IsMoving ? Exertion.Walking : Exertion.Idle;
        }

        /// <summary>The keys the HUD's help names that no other script reads: Tab ledger, M map,
        /// F5 save, F9 reload, Esc or Tab to close (E, F, G, F3 belong to others).</summary>
        private void Keys()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb.f5Key.wasPressedThisFrame) SaveGame(true);
            if (kb.f9Key.wasPressedThisFrame)
            {
                if (SaveSystem.HasSave) ContinueLife();
                else Toast("There is no saved life in this slot yet.", 4f);
                return;
            }
            bool close = kb.escapeKey.wasPressedThisFrame || kb.tabKey.wasPressedThisFrame;
            if (_talking)
            {
                if (kb.escapeKey.wasPressedThisFrame) Talk.End();
                return;
            }
            if (MenuOpen)
            {
                if (close || (MapOpen && kb.mKey.wasPressedThisFrame)) CloseMenu();
                return;
            }
            if (kb.tabKey.wasPressedThisFrame) OpenMenu(() => GrowMenus.Ledger(this));
            else if (kb.mKey.wasPressedThisFrame) OpenMap();
        }

        private void OfferJobPick()
        {
            Worker wk = Estate.WorkerFor(PendingJobPick);
            PendingJobPick = -1;
            if (wk != null) OpenMenu(() => GrowMenus.JobPicker(this, wk, null));
        }

        // ======================================================================
        // Time passing
        // ======================================================================

        /// <summary>
        /// Spends time on a task: the clock jumps (the town's hours run as usual), the body gets
        /// the hours' hunger and tiredness plus the task's own <paramref name="energy"/>.
        /// </summary>
        public void PassTime(int minutes, float energy)
        {
            Needs.SpendEnergy(energy);
            Needs.Tick(minutes / 60f, Exertion.Idle);
            if (State == GameState.GameOver) return;
            _passing = true;
            _passSacks = _passPay = 0;
            try { Clock.Advance(minutes); }
            finally { _passing = false; }
            LastPassNote = _passSacks > 0
                ? $"Meanwhile your porters carried {_passSacks} sack{(_passSacks == 1 ? "" : "s")} at the docks (+{_passPay} wen)."
                : null;
            if (LastPassNote != null) _hud.ShowToast(LastPassNote, 5f, true);
        }

        /// <summary>Sleeps to dawn (a nap of eight hours by day) after the bed is paid for.
        /// <paramref name="sickChance"/> is rolled once for the night's chill.</summary>
        public void Sleep(float quality, float sickChance)
        {
            if (State != GameState.Playing) return;
            CloseMenu();
            Vector3 bed = PlayerTransform.position;
            StartCoroutine(Blackout(() =>
            {
                double minutes = Clock.MinutesUntil(Balance.WorkStartHour);
                if (minutes > 12 * 60) minutes = 8 * 60;
                Clock.Advance(minutes);
                if (State == GameState.GameOver) return;
                Needs.Sleep((float)(minutes / 60.0), quality);
                if (sickChance > 0f && _rng.NextDouble() < sickChance)
                {
                    Needs.FallSick(24f);
                    Toast("You wake shivering. The cold has got into your chest.", 6f);
                }
                if (State == GameState.GameOver) return;
                // A blade in the dark opens its own screen; otherwise the morning is saved.
                if (!Foes.OnWake(bed)) SaveGame(false);
            }));
        }

        /// <summary>The spring journey to Bianjing and the departmental exam.</summary>
        public void TravelToCapital()
        {
            int depart = Clock.DayIndex;
            string why = Scholar.CapitalTripCheck(Career, Wallet, depart);
            if (why != null) { Toast(why, 5f); return; }
            CloseMenu();
            // The fare leaves with him: what thieves or wages take from the purse at home while
            // he is away must not turn him back from the exam he travelled for.
            Wallet.TrySpend(Balance.CapitalTripCost);
            var rng = new System.Random(WorldSeed * 59 + depart);
            StartCoroutine(Blackout(() =>
            {
                // The road comes first and the office after: an office held on the road would
                // count every day away as a missed duty.
                Clock.Advance(Balance.CapitalTripDays * (double)GameClock.MinutesPerDay);
                if (State == GameState.GameOver) return;
                // The exam is the one the player set out for, so it is sat on the departure day's
                // terms. The post counts from the day he is home; his first petitions are due then.
                Wallet.Earn(Balance.CapitalTripCost);
                string msg = Scholar.SitCapital(Career, Needs, Wallet, depart, rng, out bool passed);
                if (passed) Career.OfficeSince = Clock.DayIndex;
                Toast(msg, 14f);
                SaveGame(false);
            }));
        }

        /// <summary>A sentence served away from town (penal labour, exile): the days pass without
        /// the player and he comes home with at most <paramref name="healthLeft"/> health.</summary>
        public void SendAway(int days, string message, float healthLeft)
        {
            if (Talk.Active) Talk.End();
            CloseModal();
            SetCarryingSack(false);
            StartCoroutine(Blackout(() =>
            {
                Clock.Advance(days * (double)GameClock.MinutesPerDay);
                if (State == GameState.GameOver) return;
                Needs.Health = Mathf.Min(Needs.Health, healthLeft);
                Controller.Teleport(TownBuilder.PlayerStart, TownBuilder.PlayerStartYaw);
                Toast(message, 14f);
                SaveGame(false);
            }));
        }

        /// <summary>
        /// Fades to black, skips time in <paramref name="during"/>, and fades back. The state is
        /// Sleeping while black, so nothing acts on the player; it is Playing again before the
        /// screen clears.
        /// </summary>
        private IEnumerator Blackout(Action during)
        {
            int life = _life;
            // Another life begun, or this one ended, while the screen was dark.
            bool Over() => life != _life || State == GameState.GameOver;
            State = GameState.Sleeping;
            while (Fade < 1f)
            {
                Fade = Mathf.Min(1f, Fade + Time.deltaTime / FadeSeconds);
                yield return null;
                if (Over()) yield break;
            }
            // A fault in the day's work must not leave the screen black for ever.
            try { during(); }
            catch (Exception e) { Debug.LogException(e); }
            // The skip's news goes out in this frame, under the message that ends it: a later
            // frame's notice would replace that message.
            ShowNews();
            if (Over()) yield break;
            State = GameState.Playing;
            while (Fade > 0f)
            {
                Fade = Mathf.Max(0f, Fade - Time.deltaTime / FadeSeconds);
                yield return null;
                if (Over()) yield break;
            }
        }

        // ======================================================================
        // The hour and the day
        // ======================================================================

        /// <summary>
        /// Runs once per hour boundary the clock crosses. The clock raises every hour of a jump
        /// before any of its days, so the day's work is done here at the midnight hour instead of
        /// on DayPassed: that keeps the hours and days of a long jump in order.
        /// </summary>
        private void OnHour(long absoluteHour)
        {
            if (State == GameState.GameOver || State == GameState.Title) return;
            int day = (int)(absoluteHour / 24), hour = (int)(absoluteHour % 24);
            long ended = absoluteHour - 1;
            HandsAtWork((int)(ended / 24), (int)(ended % 24), absoluteHour);
            if (hour == 0) NewDay(day);
            if (State == GameState.GameOver) return;
            Npcs.TickHour(day, hour);
            Law.OnHour(hour);
        }

        private static Season SeasonOf(int day) =>
            (Season)(day % GameClock.DaysPerYear / GameClock.DaysPerSeason);

        /// <summary>The hour just ended for the hired hands: porters, fishers and shop clerks.</summary>
        private void HandsAtWork(int day, int hour, long now)
        {
            Season season = SeasonOf(day);
            foreach (Worker wk in Estate.Workers.ToArray())
            {
                if (wk.Job == WorkerJob.Porter)
                {
                    if (hour >= Balance.WorkStartHour && hour < Balance.WorkEndHour && PorterOnDuty(wk.NpcId, day))
                    {
                        // Sacks the body already carried this hour count toward the hour's share.
                        int before = wk.TallyDay == day ? wk.PayToday : 0;
                        int got = Estate.PorterHour(wk, day, _rng, Wallet, wk.BodySacksThisHour);
                        if (_passing)
                        {
                            _passSacks += got;
                            _passPay += (wk.TallyDay == day ? wk.PayToday : 0) - before;
                        }
                    }
                    wk.BodySacksThisHour = 0;
                    if (hour == Balance.WorkEndHour - 1) Log(day, Estate.PorterDaySummary(wk, day));
                }
                else if (wk.Job == WorkerJob.Fisher)
                {
                    if (Npcs.Get(wk.NpcId)?.Away(day) != true)
                        Estate.FisherHour(wk, day, hour, season, _rng, Wallet);
                    if (hour == Estate.FisherEnd - 1) Log(day, Estate.FisherDaySummary(wk, day));
                }
            }
            if (hour < Balance.ShopOpenHour || hour >= Balance.ShopCloseHour) return;
            foreach (Property p in Estate.Properties)
            {
                Worker clerk = Estate.StaffAt(p, WorkerJob.ShopClerk);
                if (clerk == null || !Estate.IsShop(p) || Npcs.Get(clerk.NpcId)?.Away(day) == true) continue;
                Serve(p, clerk.Skill, day, hour, now, clerk.NpcId, false, out _);
            }
        }

        /// <summary>
        /// One hour of customers at a shop and its curio tray. Customers are townsfolk, who walk
        /// over in the coming hour. Takings go to the till (paid out at night) or, when the player
        /// stands there, straight into the purse. Returns the number of customers.
        /// </summary>
        private int Serve(Property p, float salesmanship, int day, int hour, long now, int clerkId,
                          bool intoPurse, out int takings)
        {
            takings = 0;
            int customers = 0;
            foreach (var v in Estate.ServeHour(p, salesmanship, SeasonOf(day), _rng))
            {
                NPCRecord who = Customer(day, clerkId);
                if (who != null) { who.VisitLocation = p.LocationId; who.VisitHour = now; }
                string name = who != null ? who.Name : "A passer-by";
                string what = Market.Name(v.Good);
                int paid = v.Bought ? v.Qty * v.Price : 0;
                takings += paid;
                Estate.AddShopLog(p, $"{hour:00}:00 {name} " + (v.Bought ? $"bought {Market.Qty(v.Good, v.Qty)} for {paid} wen."
                    : v.Empty ? $"asked for {what}, but the shelf was bare." : $"wanted {what} but not at your price."));
                customers++;
            }
            foreach (var n in Curios.Hour(Crimes, p, salesmanship, day, _rng, id => Npcs.Get(id)?.Name))
            {
                if (n.Sold) takings += n.Price;
                Estate.AddShopLog(p, n.Text);
                if (n.Spotted) Toast(n.Text, 8f);
            }
            if (intoPurse) Wallet.Earn(takings);
            else p.Till += takings;
            return customers;
        }

        /// <summary>A townsperson free to shop: about, and not on the player's books.</summary>
        private NPCRecord Customer(int day, int except)
        {
            for (int i = 0; i < 8; i++)
            {
                NPCRecord r = Npcs.All[_rng.Next(Npcs.All.Count)];
                if (r.Id != except && !r.Away(day) && Estate.WorkerFor(r.Id) == null) return r;
            }
            return null;
        }

        /// <summary>Midnight: the estate's, the bank's, the office's and the law's day, the feuds,
        /// and the gossip. The news goes to the ledger log and the next notice.</summary>
        private void NewDay(int day)
        {
            int ended = day - 1;
            // The estate and the bank write their own lines to the log.
            _news.AddRange(Estate.ProcessDay(day, SeasonOf(day), Wallet, _rng));
            BankDay bank = Bank.ProcessDay(Estate.Bank, Estate, Wallet, day);
            _news.AddRange(bank.Report);
            if (bank.Beating > 0f) Needs.Hurt(bank.Beating, "a beating from the counting house's men");
            if (State == GameState.GameOver) return;
            var news = Scholar.ProcessDay(Career, ended, Wallet);
            Scholar.ApplyTaxMood(Career, Social, Npcs.All, ended);
            news.AddRange(Law.OnDayPassed(day));
            news.AddRange(Foes.OnDayPassed(day));
            foreach (string line in news) Log(day, line);
            _news.AddRange(news);
            Social.SpreadGossip(day, _rng);
            Social.Decay();
            // Hands may have quit, been let go or finished their building overnight.
            RefreshWorkers();
        }

        /// <summary>The day's news as the notice's tail, below any message of the same frame.</summary>
        private void ShowNews()
        {
            if (_news.Count == 0) return;
            // Only the latest lines: the ledger log keeps the whole story.
            int from = Math.Max(0, _news.Count - 6);
            _hud.ShowToast(string.Join("\n", _news.GetRange(from, _news.Count - from)), 8f, true);
            _news.Clear();
        }

        private void Log(int day, string line)
        {
            if (!string.IsNullOrEmpty(line)) Estate.AddLog(day, line);
        }

        // ======================================================================
        // Workers, shops and the banker
        // ======================================================================

        /// <summary>
        /// Puts every hired hand's body on the job's schedule, and everyone else back on his own.
        /// The hire fields are not saved, so this also runs after every load.
        /// </summary>
        public void RefreshWorkers()
        {
            if (Npcs == null || Estate == null) return;
            foreach (NPCRecord r in Npcs.All)
            {
                // The bodyguard is the enemy director's to place.
                if (r.EmployedAs == "bodyguard") continue;
                Worker wk = Estate.WorkerFor(r.Id);
                int start = 0, end = 0;
                string place = wk != null ? PostOf(wk, out start, out end) : null;
                if (place == null)
                {
                    if (r.EmployedAs != null || r.BaseWorkLocation != null) r.ResetWork();
                    continue;
                }
                // The first reset copies the man's own schedule in as his base.
                if (r.BaseWorkLocation == null) r.ResetWork();
                r.WorkLocation = place;
                r.WorkStart = start;
                r.WorkEnd = end;
                r.EmployedAs = wk.JobLabel;
            }
            Npcs.TickHour(Clock.DayIndex, Clock.Hour);
        }

        /// <summary>Where and when a job is done; null for a hand waiting for orders.</summary>
        private string PostOf(Worker wk, out int start, out int end)
        {
            start = Balance.WorkStartHour;
            end = Balance.WorkEndHour;
            switch (wk.Job)
            {
                case WorkerJob.Porter: return "docks";
                case WorkerJob.Farmhand: start = 5; end = 17; return "fields";
                case WorkerJob.Fisher: start = Estate.FisherStart; end = Estate.FisherEnd; return "jetty";
                case WorkerJob.ShopClerk:
                    start = Balance.ShopOpenHour; end = Balance.ShopCloseHour;
                    return Estate.Prop(wk.AssignedTo)?.LocationId;
                case WorkerJob.ShopGuard:
                    // Day and night: a span of 24 hours keeps him there through the night.
                    start = 0; end = 24;
                    return Estate.Prop(wk.AssignedTo)?.LocationId;
                case WorkerJob.Builder:
                    return Estate.Properties.Find(p => p.UnderConstruction)?.LocationId;
                default: return null;
            }
        }

        /// <summary>
        /// Whether a hired porter turned up today: the estate's daily roll (0.55 + 0.45 ×
        /// diligence), fixed per porter and day so the body and the hourly pay agree.
        /// </summary>
        public bool PorterOnDuty(int npcId, int day)
        {
            Worker wk = Estate?.WorkerFor(npcId);
            if (wk == null || wk.Job != WorkerJob.Porter || Npcs.Get(npcId)?.Away(day) == true) return false;
            var roll = new System.Random(WorldSeed ^ (npcId * 7919) ^ (day * 104729));
            return roll.NextDouble() < 0.55 + 0.45 * wk.Diligence;
        }

        /// <summary>A porter's body put a sack down at the tally desk: it is paid at once, and
        /// counts toward his share of the hour.</summary>
        public void PorterDelivered(int npcId)
        {
            Worker wk = Estate?.WorkerFor(npcId);
            int day = Clock.DayIndex;
            if (wk == null || !PorterOnDuty(npcId, day)) return;
            if (Estate.PorterSack(wk, day, _rng, Wallet) >= 0) wk.BodySacksThisHour++;
        }

        /// <summary>Two hours behind your own counter: the takings go straight into your purse.</summary>
        public string MindCounter(Property p)
        {
            if (!Estate.IsShop(p)) return "This isn't a shop.";
            if (Estate.StaffAt(p, WorkerJob.ShopClerk) != null) return "Your clerk is already behind the counter.";
            int day = Clock.DayIndex, customers = 0, takings = 0;
            long now = (long)(Clock.TotalMinutes / 60);
            for (int h = 0; h < Balance.MindCounterMinutes / 60; h++)
            {
                customers += Serve(p, 0.5f, day, Clock.Hour + h, now + h + 1, -1, true, out int t);
                takings += t;
            }
            PassTime(Balance.MindCounterMinutes, 4f);
            return $"You mind the counter at the {p.Name} for two hours. " +
                   $"{customers} customer{(customers == 1 ? "" : "s")} came in (+{takings} wen).";
        }

        /// <summary>A meal bought: the seller warms a little to a regular.</summary>
        public void Patronise(NpcRole seller)
        {
            int day = Clock.DayIndex;
            NPCRecord r = Npcs?.All.Find(x => x.Role == seller && !x.Away(day));
            if (r != null) Social.Nudge(r.Id, day, 1f);
        }

        /// <summary>The banker's liking, which widens what he lends on your word.</summary>
        public float BankerAffinity()
        {
            NPCRecord b = Banker;
            return b != null ? Social.MindOf(b.Id).Affinity : 0f;
        }

        /// <summary>The banker remembers the player's business; a visit counts once a day.</summary>
        public void BankerRemembers(string kind, string text)
        {
            NPCRecord b = Banker;
            if (b == null) return;
            int day = Clock.DayIndex;
            if (Social.MindOf(b.Id).Memories.Exists(m => m.Kind == kind && m.Day == day)) return;
            bool repaid = kind == "repaid";
            Social.Remember(b.Id, day, kind, text, repaid ? 8f : 1f, repaid ? 6f : 0f);
        }

        /// <summary>The estate's dealings reach the people in them. A landlord comes with a name
        /// only, so he is found by it.</summary>
        private void OnEstateSocial(SocialEvent ev)
        {
            NPCRecord r = ev.NpcId >= 0 ? Npcs.Get(ev.NpcId) : Npcs.All.Find(x => x.Name == ev.Name);
            if (r != null) Social.Remember(r.Id, Clock.DayIndex, ev.Kind, ev.Text, ev.Weight, juicy: ev.Juicy);
        }
    }
}
